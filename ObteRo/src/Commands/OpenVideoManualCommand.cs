/*
 * Opens a playlist link in the default browser. It fetches the agreement URLs through the
 * application service, blocks until they arrive, and then hands YouTubePlayListUrl to the shell.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Auth;
using ObteRo.Infrastructure.Auth;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class OpenVideoManualCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var service = new AgreementUrlsApplicationService(new AgreementUrlsGateway());
        // The fetch runs on a thread-pool thread while this thread waits for its result, and any
        // exception from the fetch is rethrown here.
        var urls = System.Threading.Tasks.Task.Run(() => service.GetAgreementUrlsAsync()).GetAwaiter().GetResult();

        // UseShellExecute lets the OS open the URL with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = urls.YouTubePlayListUrl,
            UseShellExecute = true
        });

        return Result.Succeeded;
    }
}
