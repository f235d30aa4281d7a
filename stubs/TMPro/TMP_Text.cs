// Stand-in for TextMesh Pro's text component: it holds its text.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}
