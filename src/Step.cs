/*
 * Holds two strings and a label array, all set by the constructor.
 */
namespace Paka
{
    class Step
    {
        public string Info1;
        public string Info2;
        public string[] Labels;
        public Step(string info1, string info2, string[] labels)
        {
            Info1 = info1;
            Info2 = info2;
            // Keeps the caller's array itself, so later edits to it show here.
            Labels = labels;
        }
    }
}
