using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public class KARAOKECONTROLLER : MonoBehaviour
{
    public class KaraokeSyllable
    {
        public string Text;
        public int StartCs;
        public int EndCs;
    }

    public class KaraokeLine
    {
        public int StartCs;
        public int EndCs;
        public List<KaraokeSyllable> Syllables = new List<KaraokeSyllable>();
        public string Text => string.Concat(Syllables.Select(s => s.Text));
    }

    public void StartKFN(string path, VisualElement item)
    {
    }
}
