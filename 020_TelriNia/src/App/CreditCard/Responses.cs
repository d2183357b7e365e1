/*
 * Defines two plain holders of two and three public string fields, each starting empty instead of
 * null.
 */
namespace App.CreditCard
{
    class PairRecord
    {
        public string FirstValue = string.Empty;
        public string SecondValue = string.Empty;
    }

    class TripleRecord
    {
        public string FirstText = string.Empty;
        public string SecondText = string.Empty;
        public string ThirdText = string.Empty;
    }
}
