using System.Diagnostics.CodeAnalysis;

namespace EcuTool
{
    public interface IIPAddressManager
    {
        /// <summary>
        /// Return Lanvovex device for project dependencies
        /// </summary>
        string GetIPAddress();
        /// <summary>
        /// Returns an array, unlike GetIPAddress, so several addresses can be given.
        /// </summary>
        string[] GetIPAddressWlan();
    }

    public enum entryTooltipMode{ description, value }
}
