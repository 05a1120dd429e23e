/*
 * A list of media profiles with display and lookup helpers. ToString numbers profiles from 1,
 * getPortOfURLAsText gives the port of the first profile whose URL matches exactly or an empty
 * string, and setModelToProfiles gives every profile the model its rank uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldaVel
{
    public class BrilariaOnvifProfileList : List<BrilariaOnvifProfile>
    {
        public override String ToString()
        {
            String buffer = "";
            int index = 0;
            foreach (BrilariaOnvifProfile item in this)
                buffer += "[" + (++index).ToString() + "]:" + "\n" + item.ToString() + "\n";
            return buffer;
        }

        public String getFirstToken()
        {
            // Prefers the profile with order 0, then the first in list order; an empty list gives
            // an empty string.
            BrilariaOnvifProfile profile = this.Find(item => item.order == 0);
            if (profile != null)
                return profile.token;
            else if (this.Count > 0)
                return this.First().token;
            else
                return "";
        }

        public String getPortOfURLAsText(String url)
        {
            BrilariaOnvifProfile profile = this.Find(item => item.url == url);
            if (profile != null)
                return profile.port.ToString();
            else
                return "";
        }

        public void setModelToProfiles(BrilariaChannelType model)
        {
            foreach(BrilariaOnvifProfile profile in this)
            {
                profile.model = model;
            }
        }
    }
}
