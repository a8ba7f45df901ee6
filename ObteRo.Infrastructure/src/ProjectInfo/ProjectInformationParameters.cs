using Autodesk.Revit.DB;

namespace ObteRo.Infrastructure.ProjectInfo;

/// <summary>
/// プロジェクト情報の共有パラメータを登録・変更する共通処理。
/// </summary>
public static class ProjectInformationParameters
{
    /// <summary>
    /// Binds the parameters the project information lacks. The definitions are created in a
    /// temporary shared parameter file, and the user's own file setting is restored afterwards.
    /// </summary>
    public static void BindMissing(
        Document document,
        string groupName,
        string transactionName,
        IEnumerable<(string Name, Guid Guid, ForgeTypeId Type)> parameters)
    {
        var missingParameters = parameters.Where(p => document.ProjectInformation.LookupParameter(p.Name) is null).ToList();
        if (missingParameters.Count == 0)
        {
            return;
        }

        var application = document.Application;
        var originalFileName = application.SharedParametersFilename;
        var temporaryFileName = Path.GetTempFileName();
        try
        {
            application.SharedParametersFilename = temporaryFileName;
            var group = application.OpenSharedParameterFile().Groups.Create(groupName);
            var categories = application.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(document, BuiltInCategory.OST_ProjectInformation));
            var binding = application.Create.NewInstanceBinding(categories);

            Modify(document, transactionName, () =>
            {
                foreach (var (name, guid, type) in missingParameters)
                {
                    var options = new ExternalDefinitionCreationOptions(name, type)
                    {
                        GUID = guid
                    };
                    document.ParameterBindings.Insert(group.Definitions.Create(options), binding);
                }
            });
        }
        finally
        {
            application.SharedParametersFilename = originalFileName;
            File.Delete(temporaryFileName);
        }
    }

    /// <summary>
    /// Runs inside the caller's transaction when one is open; otherwise in a transaction of its
    /// own.
    /// </summary>
    public static void Modify(Document document, string transactionName, Action action)
    {
        if (document.IsModifiable)
        {
            action();
            return;
        }

        using var transaction = new Transaction(document, transactionName);
        transaction.Start();
        action();
        transaction.Commit();
    }
}
