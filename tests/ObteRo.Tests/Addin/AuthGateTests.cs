/*
 * Checks the sign-in gate from two sides: a gated command run with no stored session, and the
 * ribbon's visibility after RibbonAuthStateController applies a logged-out or logged-in state. The
 * command test drives RouteConnectCommand through a stub host with two queued picks. It then reads
 * the recorded dialogs, the pick queue and the model to show that nothing ran. The ribbon test
 * builds its own tab, two panels and four buttons, registers them with the controller, then checks
 * each Visible flag.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.Domain.Auth;
using ObteRo.Infrastructure.Auth;
using ObteRo.Tests.TestSupport;
using ObteRo.Utils;
using Xunit;

namespace ObteRo.Tests.Addin;

/// <summary>
/// TaskDialog.Shown is a static list, so Assert.Single on it holds only if no other test adds a
/// dialog in the meantime. xUnit does not run tests in the same collection in parallel.
/// </summary>
[Collection("RevitHost")]
public class AuthGateTests
{
    // Without a session a gated command shows the refusal and runs nothing: no pick is taken
    // and the model is left as it was.
    [Fact]
    public void GatedCommandRefusesWithoutASession()
    {
        new InMemoryAuthenticationSessionRepository().Clear();
        var document = new Document();
        var uiapp = RevitModel.Host(document);
        var duct = RevitModel.Busduct(RevitModel.BusductSymbol(document), XYZ.Zero, 2);
        var joiner = new FamilyInstance(RevitModel.JoinerSymbol(document), Transform.CreateTranslation(new XYZ(5, 0, 0)));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(duct, new XYZ(2, 0, 0)));
        uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(joiner, new XYZ(5, 0, 0)));
        string message = "";

        var result = new RouteConnectCommand().Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());

        Assert.Equal(Result.Cancelled, result);
        Assert.Contains("認証済みユーザーではない", Assert.Single(TaskDialog.Shown).MainInstruction);
        // PickObject dequeues every pick it takes, so finding both picks still queued shows the
        // command stopped before picking.
        Assert.Equal(2, uiapp.ActiveUIDocument.Selection.QueuedPicks.Count);
        Assert.True(joiner.GetTransform().Origin.IsAlmostEqualTo(new XYZ(5, 0, 0)));
        Assert.DoesNotContain(duct.MEPModel.ConnectorManager.Connectors.Cast<Connector>(), c => c.IsConnected);
    }

    // Logged out only the login button shows; logged in the panels show and a rank below
    // PremiumUser gets the gated button's placeholder.
    [Theory]
    [InlineData(null, false, false)]
    [InlineData(UserRank.Contractor, false, true)]
    public void RibbonFollowsLoginStateAndRank(UserRank? rank, bool fullShown, bool placeholderShown)
    {
        var app = new UIControlledApplication();
        app.CreateRibbonTab("ObteRo");
        var authPanel = app.CreateRibbonPanel("ObteRo", "認証");
        var toolPanel = app.CreateRibbonPanel("ObteRo", "ツール");
        // Names must differ within a panel, because the stub's AddItem throws on a repeated name.
        PushButton Button(RibbonPanel panel, string name) => (PushButton)panel.AddItem(new PushButtonData(name, name, "a.dll", "C"));
        var login = Button(authPanel, "login");
        var logout = Button(authPanel, "logout");
        var full = Button(toolPanel, "full");
        var placeholder = Button(toolPanel, "placeholder");
        RibbonAuthStateController.Register(login, logout, [toolPanel]);
        RibbonAuthStateController.RegisterRankGatedButtons(full, placeholder);

        if (rank is null) RibbonAuthStateController.ApplyLoggedOutState();
        else RibbonAuthStateController.ApplyLoggedInState(rank.Value);

        Assert.Equal(rank is null, login.Visible);
        Assert.Equal(rank is not null, logout.Visible);
        Assert.Equal(rank is not null, toolPanel.Visible);
        Assert.Equal(fullShown, full.Visible);
        Assert.Equal(placeholderShown, placeholder.Visible);
    }
}
