/*
 * Row and list item for one player, holding its discovered name, hdN host, IP address and remote
 * code.
 */
using SQLite;

namespace FreeboxTelecommande
{
    public class FreeboxPlayer
    {
        public string name { get; set; }
        public string hd { get; set; }
        public string deviceId { get; set; }
        public string code { get; set; }   // code de la télécommande
    }

}
