using System;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerEmail2013
{
    /// <summary>
    /// Form-style URL encoding: a space becomes '+', other characters outside the allowed set
    /// become %XX (%uXXXX above 0xFF).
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
            string pattern = String.Format(@"[^{0}]", Regex.Escape(@"1234567890$-_.!*'(),abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZáéíóúñÁÉÍÓÚÑ").Replace("-", @"\-"));
            return Regex.Replace(str, String.Format("{0}", pattern), new MatchEvaluator(EncodeEvaluator));
        }

        public static string EncodeEvaluator(Match match)
        {
            // Example: '/' becomes "%2F". Only one char is encoded per match, and code points
            // above 0xFF become %uXXXX.
            return match.Value == " " ? "+" : String.Format(match.Value[0] > 0xFF ? "%u{0:X4}" : "%{0:X2}", Convert.ToInt32(match.Value[0]));
        }

        public static string DecodeEvaluator(Match match)
        {
            return Convert.ToChar(int.Parse(match.Value.Substring(match.Value.Length == 6 ? 2 : 1), System.Globalization.NumberStyles.HexNumber)).ToString();
        }

        public static string Decode(string str)
        {
            // Each match is '%' plus two hex digits (or "%u" plus four), so "%2F" becomes '/'; '+' is
            // turned back into a space first.
            return Regex.Replace(str.Replace('+', ' '), "%u[0-9a-fA-F]{4}|%[0-9a-fA-F]{2}", new MatchEvaluator(DecodeEvaluator));
        }
    }
}
