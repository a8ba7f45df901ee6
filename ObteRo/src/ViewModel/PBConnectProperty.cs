/*
 * Settable holder for ViewManufacturer, ViewAFCapa, ViewATCapa, ViewType and ViewIsForward, with
 * no logic or change notification.
 */
namespace ObteRo.ViewModel
{
    public class PBConnectProperty
    {
        public string ViewManufacturer { get; set; }
        public int ViewAFCapa { get; set; }
        public int ViewATCapa { get; set; }
        public string ViewType { get; set; }
        public bool ViewIsForward { get; set; }
    }
}
