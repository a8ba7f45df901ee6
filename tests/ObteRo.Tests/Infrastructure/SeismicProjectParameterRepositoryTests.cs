/*
 * Checks SeismicProjectParameterRepository and its application service on one document. An update
 * before preparation fails, and a first preparation binds six parameters with defaults. Values
 * written afterwards then survive a second preparation unchanged.
 */
using Autodesk.Revit.DB;
using ObteRo.Application.ProjectInfo;
using ObteRo.Domain.Seismic;
using ObteRo.Infrastructure.ProjectInfo;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

public class SeismicProjectParameterRepositoryTests
{
    /// <summary>
    /// As SeismicCheckCommand does: inside one transaction the shared parameters are bound to the
    /// project information and the missing values are taken from the embedded SeismicSettings.ini;
    /// later updates run in their own transactions and a second preparation keeps them.
    /// </summary>
    [Fact]
    public void SeismicCheckPreparationBindsLoadsAndKeepsUpdates()
    {
        _ = typeof(ObteRo.AddinInitializer).Assembly;
        var document = new Document();
        var repository = new SeismicProjectParameterRepository(document);
        var service = new SeismicProjectParameterApplicationService(repository);

        // Updating before the parameters are bound throws, and no transaction is left open.
        Assert.Throws<InvalidOperationException>(() => repository.UpdateSeismicClass(SeismicClassEnum.A));
        Assert.False(document.IsModifiable);

        Prepare(document, service);
        var values = repository.Load();
        // Exactly six project-information parameters exist after the first preparation.
        Assert.Equal(6, document.ProjectInformation.Parameters.Size);
        Assert.Equal<(string?, double?, double?)>(("B", 1.0, 3.0), (values.SeismicClass, values.RegionalCoefficient, values.BusductMaxHangingSpan));
        // Preparation leaves the standard seismic intensity empty.
        Assert.Null(values.StandardSeismicIntensity);

        repository.UpdateSeismicClass(SeismicClassEnum.S);
        repository.UpdateRegionalCoefficient(new RegionalCoefficientValueObject(0.8));
        // Passing null for the vertical intensity leaves it unset, as the later load confirms.
        repository.InitializeDerivedSeismicIntensities(
            new StandardSeismicIntensityValueObject(1.5), new HorizontalSeismicCoefficientValueObject(1.2), null!);
        // A second preparation must add no parameters and overwrite none of the values set above.
        Prepare(document, service);

        values = repository.Load();
        Assert.Equal(6, document.ProjectInformation.Parameters.Size);
        // S and 0.8 are kept, while the 3.0 span from the first preparation is unchanged.
        Assert.Equal<(string?, double?, double?)>(("S", 0.8, 3.0), (values.SeismicClass, values.RegionalCoefficient, values.BusductMaxHangingSpan));
        Assert.Equal<(double?, double?)>((1.5, 1.2), (values.StandardSeismicIntensity, values.HorizontalSeismicIntensity));
        Assert.Null(values.VerticalSeismicIntensity);
    }

    private static void Prepare(Document document, SeismicProjectParameterApplicationService service)
    {
        // PrepareForSeismicCheck runs inside this open transaction, and the commit makes the bound
        // parameters and their values part of the document.
        using var transaction = new Transaction(document, "耐震検討パラメータ準備");
        transaction.Start();
        service.PrepareForSeismicCheck(new SeismicSettingsIniLoader());
        transaction.Commit();
    }
}
