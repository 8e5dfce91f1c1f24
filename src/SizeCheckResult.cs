/*
 * Size classes for a card; Install refuses NotEnoughSize.
 */
namespace CardSetup
{
    public enum SizeCheckResult
    {
        NotEnoughSize,
        Normal,
        Large,
        ExtraLarge
    }
}
