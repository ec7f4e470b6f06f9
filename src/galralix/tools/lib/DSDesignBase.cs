/*
 * Empty class with only a parameterless constructor and no state.
 */
namespace galralix.tools.lib
{
    public class DSDesignBase
    {
        public DSDesignBase() { }
    }
}
