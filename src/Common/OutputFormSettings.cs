/*
 * Holds the default category shared by output form settings classes.
 */
namespace PriraTor.Connectors.Therefore.Common
{
    public class OutputFormSettings
    {
        public string DefaultCategory { get; set; }
    }
}
