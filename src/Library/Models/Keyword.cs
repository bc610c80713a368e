/*
 * Defines two small keyword records: Keyword, a name and ID pair built from keyword dictionaries,
 * and KeywordValue, an ID, a name and an auto-create flag.
 */
namespace PriraTor.Connectors.Therefore.Library.Models
{
    public class Keyword
    {
        public Keyword( string name, int id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; set; }
        public int Id { get; set; }

        /// <summary>
        /// Formats the name followed by the ID in brackets, so the name Red with ID 5 gives "Red
        /// [5]".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} [{1}]", Name, Id);
        }
    }

    class KeywordValue
    {
        /// <summary>
        /// Takes the ID first, unlike Keyword's constructor, which takes the name first.
        /// </summary>
        public KeywordValue(int id, string name, bool auto_create)
        {
            Id = id;
            Name = name;
            AutoCreate = auto_create;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool AutoCreate { get; set; }
    }
}
