/*
 * Holds the room name of an EPS, fixed by the constructor.
 */
namespace ObteRo.Models.VoltageDropCalculation
{
    public class EpsModel
    {
        public EpsModel(string roomName)
        {
            RoomName = roomName;
        }

        public string RoomName { get; private set; }
    }
}
