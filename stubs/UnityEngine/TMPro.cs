// Stand-in for TextMesh Pro (TMPro): only the types the plug-in names; no text rendering.
#pragma warning disable
namespace TMPro { public class TMP_FontAsset : global::UnityEngine.Object {
        public global::UnityEngine.Font sourceFontFile;
} }
