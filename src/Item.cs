/*
 * Pairs a display name with an integer value; ToString returns only the name.
 */
namespace Paka
{
    class Item
    {
        public string Name;
        public int Value;

        public Item(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
