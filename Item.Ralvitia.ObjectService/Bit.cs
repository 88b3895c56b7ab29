/*
 * Tests, sets and clears single bits in 32-bit int and uint values, numbering positions from 0 at
 * the least significant bit. A position outside 0 to 31 makes IsSet return false and makes Set or
 * Unset return the value unchanged.
 */
namespace Item.Ralvitia.ObjectService
{
    public static class Bit
    {
        public static bool IsSet(int value, int bit)
        {
            if (bit < 0 || bit > 31) return false;

            return (value & (1 << bit)) != 0;
        }

        public static int Set(int value, int bit)
        {
            if (bit < 0 || bit > 31) return value;
            // Set(0, 31) gives int.MinValue, since bit 31 is the sign bit.
            return value | (1 << bit);
        }

        public static int Unset(int value, int bit)
        {
            if (bit < 0 || bit > 31) return value;

            return value & ~(1 << bit);
        }



        public static bool IsSet(uint value, int bit)
        {
            if (bit < 0 || bit > 31) return false;

            return (value & (1 << bit)) != 0;
        }

        public static uint Set(uint value, int bit)
        {
            if (bit < 0 || bit > 31) return value;
            return value | (uint)(1 << bit);
        }

        public static uint Unset(uint value, int bit)
        {
            if (bit < 0 || bit > 31) return value;

            return value & ~(uint)(1 << bit);
        }
    }
}
