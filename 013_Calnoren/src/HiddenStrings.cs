// Stand-ins for the obfuscator's runtime: the hidden-string tables, the start-up call and the
// argument check the obfuscated classes call. Nothing is decoded: a hidden string is the placeholder
// "UNREADABLE_" + its number, the form the code uses for its hidden literals.
using System;

internal static class OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP
{
    internal static class AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG
    {
        internal static string FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(int id) => "UNREADABLE_" + id;
    }
}

internal static class KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ
{
    internal static class INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ
    {
        internal static void OCCBBKEJGJPHCIKNHHFDJCFEKMLHHJDPPMNF()
        {
        }
    }
}

internal static class PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF
{
    internal static class JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI
    {
        internal static void LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG<T>(T argument, string name) where T : class
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}

namespace ServiceDiagnostics
{
    /// <summary>The hidden strings of the diagnostics.</summary>
    internal static class StringTable
    {
        public static class Strings
        {
            public static string Get(int id) => OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(id);
        }
    }
}
