using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ObteRo.Application.Auth;
using ObteRo.Domain.Auth;
using ObteRo.Infrastructure.Auth;

namespace ObteRo.Commands;

[Transaction(TransactionMode.Manual)]
public class TermsOfUseCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        => OpenAgreementUrl(urls => urls.TermsOfUse);

    /// <summary>
    /// Opens one of the agreement URLs in the browser, as OpenVideoManualCommand does.
    /// </summary>
    internal static Result OpenAgreementUrl(Func<AgreementUrlsResultValueObject, string> selectUrl)
    {
        var service = new AgreementUrlsApplicationService(new AgreementUrlsGateway());
        // Task.Run moves the async fetch off the Revit UI context, as in OpenVideoManualCommand.
        var urls = System.Threading.Tasks.Task.Run(() => service.GetAgreementUrlsAsync()).GetAwaiter().GetResult();

        Process.Start(new ProcessStartInfo
        {
            FileName = selectUrl(urls),
            UseShellExecute = true
        });

        return Result.Succeeded;
    }
}
