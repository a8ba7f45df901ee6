// Does Revit's part for the add-in on the Revit stand-in: reads the add-in manifest, loads the
// assembly it names from this program's folder, starts the application class named there, opens a
// new document and runs one command in it, then prints what the command showed and changed.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

// With no arguments, only the usage text is printed and the exit code is 1. Otherwise args[0]
// names the command and any further arguments are element ids.
if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project examples/RevitHost -- <command full type name> [element id ...]");
    Console.WriteLine("  e.g. ObteRo.Commands.VersionCheckCommand");
    Console.WriteLine("  Element ids are queued as the user's picks, in order. The document is new and holds only its");
    Console.WriteLine("  project information element (id 1000), so no other ids are there to pick.");
    return 1;
}

string folder = AppContext.BaseDirectory;
// The first AddIn element whose Type attribute is "Application" supplies the name, the class and
// the assembly file. First throws if the manifest has no such element.
var addIn = XDocument.Load(Path.Combine(folder, "QUAREFEN-ValmeLix.addin")).Root!
    .Elements("AddIn").First(a => (string?)a.Attribute("Type") == "Application");
string addInName = (string)addIn.Element("Name")!;
string className = (string)addIn.Element("FullClassName")!;
var assembly = Assembly.LoadFrom(Path.Combine(folder, (string)addIn.Element("Assembly")!));

var document = new Document();
// A failure to create or start the application is printed but does not end the run, so the command
// still executes without that startup.
try
{
    var application = (IExternalApplication)(assembly.CreateInstance(className)
        ?? throw new TypeLoadException($"The class \"{className}\" cannot be found in the add-in assembly."));
    Console.WriteLine($"OnStartup: {application.OnStartup(new UIControlledApplication(document.Application))}");
}
catch (Exception ex)
{
    Console.WriteLine($"Failed to initialize the add-in \"{addInName}\" ({className}): {ex.GetType().FullName}: {ex.Message.TrimEnd()}");
}

var uiapp = new UIApplication(document);
var commandType = assembly.GetType(args[0]);
// Only the add-in assembly is searched. An unknown name, or a type that does not implement
// IExternalCommand, ends the run with exit code 1.
if (commandType == null || !typeof(IExternalCommand).IsAssignableFrom(commandType))
{
    Console.WriteLine($"No command \"{args[0]}\" in {assembly.GetName().Name}.");
    return 1;
}
// Each id becomes one queued pick, in argument order, so "X 1000" queues the project information
// element. A non-numeric id makes long.Parse throw, and an id not in the document ends the run
// with exit code 1.
foreach (string id in args.Skip(1))
{
    var element = document.GetElement(new ElementId(long.Parse(id)));
    if (element == null)
    {
        Console.WriteLine($"No element {id} in the document.");
        return 1;
    }
    uiapp.ActiveUIDocument.Selection.QueuedPicks.Enqueue(new Reference(element));
}

// Taking the snapshot and clearing the dialog list here leaves out anything done during startup,
// so only the command's own changes and dialogs are reported.
var before = Snapshot(document);
TaskDialog.Shown.Clear();
string message = string.Empty;
try
{
    var command = (IExternalCommand)Activator.CreateInstance(commandType)!;
    Console.WriteLine($"Result: {command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet())}");
    // External events that the command raised run only after Execute returns.
    Console.WriteLine($"External events run: {ExternalEvent.RunPendingEvents(uiapp)}");
}
catch (Exception ex)
{
    Console.WriteLine($"The command failed: {ex.GetType().FullName}: {ex.Message.TrimEnd()}");
}
Console.WriteLine($"Message: {message}");
foreach (var dialog in TaskDialog.Shown)
    Console.WriteLine($"TaskDialog [{dialog.Title}] {dialog.MainInstruction} {dialog.MainContent}".TrimEnd());

var after = Snapshot(document);
// Entries are compared by id and text, so an element that was moved or renamed shows as Changed,
// together with its old text.
foreach (var (id, text) in after.Where(e => !before.ContainsKey(e.Key))) Console.WriteLine($"Added:   {id} {text}");
foreach (var (id, text) in after.Where(e => before.TryGetValue(e.Key, out var old) && old != e.Value)) Console.WriteLine($"Changed: {id} {text} (was {before[id]})");
foreach (var (id, text) in before.Where(e => !after.ContainsKey(e.Key))) Console.WriteLine($"Removed: {id} {text}");
return 0;

// Each element's type, name and location, by id.
static Dictionary<long, string> Snapshot(Document document) =>
    new FilteredElementCollector(document).ToDictionary(e => e.Id.Value, e => $"{e.GetType().Name} \"{e.Name}\"" + e.Location switch
    {
        LocationPoint p => $" at {p.Point}",
        LocationCurve c => $" from {c.Curve.GetEndPoint(0)} to {c.Curve.GetEndPoint(1)}",
        _ => "",
    });
