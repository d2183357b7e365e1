using System;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerEmail2013
{
    /// <summary>
    /// Form-style URL encoding: a space becomes '+', other characters outside the allowed set
    /// become %XX.
    /// </summary>
    public class UrlHelper
    {
        public UrlHelper()
        {

        }
        public static string Encode(string str)
        {
            // The allowed set includes some accented Latin letters, so these pass through
            // unencoded.
            string pattern = String.Format(@"[^{0}]", Regex.Escape(@"1234567890$-_.+!*'(),abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZáéíóúñÁÉÍÓÚÑ"));
            return Regex.Replace(str, String.Format("{0}", pattern), new MatchEvaluator(EncodeEvaluator));
        }

        public static string EncodeEvaluator(Match match)
        {
            // Example: '/' becomes "%2F". Only one char is encoded per match, and code points
            // above 0xFF give more than two hex digits.
            return match.Value == " " ? "+" : String.Format("%{0:X2}", Convert.ToInt32(match.Value[0]));
        }

        public static string DecodeEvaluator(Match match)
        {
            return Convert.ToChar(int.Parse(match.Value.Substring(1), System.Globalization.NumberStyles.HexNumber)).ToString();
        }

        public static string Decode(string str)
        {
            // Each match is '%' plus two characters read as hex, so "%2F" becomes '/'; '+' is
            // turned back into a space first.
            return Regex.Replace(str.Replace('+', ' '), "%.[0-9a-zA-Z]", new MatchEvaluator(DecodeEvaluator));
        }
    }
}
