/*
 * Reads the Level elements of one Revit document and maps each named level to a LevelEntity domain
 * object.
 */
using Autodesk.Revit.DB;
using ObteRo.Domain.Level;
using ObteRo.Infrastructure.Converters;
using System;
using System.Collections.Generic;

namespace ObteRo.Infrastructure.Level;

public sealed class LevelRepository : ILevelRepository
{
    private readonly Autodesk.Revit.DB.Document _document;

    public LevelRepository(Autodesk.Revit.DB.Document document)
    {
        ArgumentNullException.ThrowIfNull(document);
        _document = document;
    }

    public IReadOnlyList<LevelEntity> GetLevels()
    {
        var collector = new FilteredElementCollector(_document);
        var elements = collector
            .OfClass(typeof(Autodesk.Revit.DB.Level))
            .ToElements();

        var result = new List<LevelEntity>();

        foreach (var element in elements)
        {
            // OfClass already limits the results to levels, so this pattern match only casts.
            if (element is not Autodesk.Revit.DB.Level level)
                continue;

            var levelName = level.Name;
            
            // Levels with blank names are dropped, so the result can hold fewer entries than the
            // document has levels; entries stay in collector order and are not sorted by
            // elevation.
            if (string.IsNullOrWhiteSpace(levelName))
                continue;

            // Elevation is passed through as Revit reports it, in internal length units, with no
            // conversion.
            var entity = new LevelEntity(
                level.Id.ToElementIdValueObject(),
                levelName,
                level.Elevation
            );

            result.Add(entity);
        }

        return result;
    }
}
