/*
 * Wraps a string as a card identifier with value equality: two CardIds are equal when their
 * strings match exactly, and the hash follows the string, so they work as dictionary keys.
 */
namespace CardSetup
{
    /// <summary>
    /// Identifies a card in the registry file.
    /// </summary>
    public class CardId
    {
        /// <summary>
        /// Empty holds the empty string, so it equals any CardId built from string.Empty.
        /// </summary>
        public static readonly CardId Empty = new CardId(string.Empty);

        private readonly string value;

        public CardId(string value)
        {
            Guard.ArgumentNotNull(value, "value");

            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }

        public override bool Equals(object obj)
        {
            var other = obj as CardId;
            return other != null && other.value == value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}
