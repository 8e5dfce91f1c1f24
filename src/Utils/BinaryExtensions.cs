/*
 * Extension methods that let BinaryWriter and BinaryReader round-trip DateTime values as their
 * 64-bit ToBinary form and Version values as their string form.
 */
using System;
using System.IO;

namespace CardSetup.Utils
{
    public static class BinaryExtensions
    {
        public static void Write(this BinaryWriter writer, DateTime value)
        {
            writer.Write(value.ToBinary());
        }

        public static void Write(this BinaryWriter writer, Version value)
        {
            writer.Write(value.ToString());
        }

        public static DateTime ReadDateTime(this BinaryReader reader)
        {
            // FromBinary restores the Kind packed in by ToBinary, so a UTC time written here reads
            // back as UTC.
            return DateTime.FromBinary(reader.ReadInt64());
        }

        public static Version ReadVersion(this BinaryReader reader)
        {
            return new Version(reader.ReadString());
        }
    }
}
