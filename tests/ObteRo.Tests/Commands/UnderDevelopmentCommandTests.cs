using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.Tests.TestSupport;
using Xunit;

namespace ObteRo.Tests.Commands;

[Collection("RevitHost")]
public class UnderDevelopmentCommandTests
{
    // Shown in place of a button the user's rank does not open: it only tells the user.
    [Fact]
    public void UnderDevelopmentOnlyShowsItsNotice()
    {
        var uiapp = RevitModel.Host(new Document());
        string message = "";

        var result = new UnderDevelopmentCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        var dialog = Assert.Single(TaskDialog.Shown);
        Assert.Equal(("お知らせ", "この機能は現在開発中です。"), (dialog.Title, dialog.MainInstruction));
    }
}
