// Stand-in for Unity's TextAsset: a text file loaded from the Resources folder.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string name, string text) { this.name = name; this.text = text; }

        public string text { get; }
    }
}
