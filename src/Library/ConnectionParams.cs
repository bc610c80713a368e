/*
 * Holds a username and password and compares two sets by ordinal equality of both strings, where
 * null matches only null.
 */
namespace PriraTor.Connectors.Therefore.Library
{
    public class ConnectionParams
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public bool EqualTo(ConnectionParams connection_info)
        {
            bool result = true;
            result &= Username == connection_info.Username;
            result &= Password == connection_info.Password;
            return result;
        }
    }
}
