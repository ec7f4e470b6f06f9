using System.Collections.Generic;
using ds.tools.lib;

namespace DsEtlPlus.DSC
{
    /** 
     * Estado compartilhado entre as ferramentas
     */
    public class DSUtil
    {
        /// <summary>
        /// Agent devices of the current entity, keyed by AgentDevice_Key.
        /// </summary>
        public static Dictionary<int, DSAgentDevice> dicAgentDeviceList = new Dictionary<int, DSAgentDevice>();
    }
}
