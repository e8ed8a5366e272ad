// Stand-in for the obfuscator's hidden string table, which is not part of this source.
// It hides nothing and decodes nothing: GetString returns the id's number as text, so the
// log reads "28" where the hidden text would stand.
namespace HiddenStrings
{
    internal static class StringLookup
    {
        public static string GetString(int id)
        {
            return id.ToString();
        }
    }
}
