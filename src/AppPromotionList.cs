/*
 * Shapes Newtonsoft.Json fills from the promotion JSON; property names must match its keys
 * exactly.
 */
using System.Collections.Generic;

namespace FreeboxTelecommande
{
    public class AppPromotionRoot
    {
        public List<AppPromotionObj> app { get; set; }
    }
    public class AppPromotionObj
    {
        public string app_name { get; set; }
        public string app_image { get; set; }

        public string app_link { get; set; }
    }
}
