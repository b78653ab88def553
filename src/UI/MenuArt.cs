/*
 * Static IMGUI helpers that draw the menu's panels, frames, buttons, toggles, sliders, key caps,
 * text fields and delayed help boxes, building their textures, a cloned GUISkin and a
 * language-fitting font on first use and caching them. Interactive widgets talk to
 * PanelNavigation.Current in a fixed order: Register (plus Hover and HelpFor where used) before
 * drawing, Mouse when the IMGUI control answered, Mark after drawing, then Activate so keyboard or
 * controller input counts like a click. Drawing helpers save GUI.color or GUI.matrix and restore
 * it in finally blocks so callers keep their tint. Release destroys the cached textures, skin and
 * created OS font and resets the lazy state so later calls rebuild it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using TMPro;
using Cyrorix.Silksong.Core;
using Cyrorix.Silksong.Native;

namespace Cyrorix.Silksong.UI {
    internal static class MenuArt {
        /// <summary>
        /// One-pixel-high rule textures keyed by pixel width; Rule empties the whole cache once it
        /// holds 32 entries.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> threads = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Frame masks keyed by clamped pixel size and corner radius; framePixels holds the sum of
        /// width*height of the cached entries.
        /// </summary>
        private static readonly Dictionary<(int width, int height, int corner), Texture2D> frames =
            new Dictionary<(int, int, int), Texture2D>();
        /// <summary>
        /// Converted once from SilkMenuStyle tints at full alpha.
        /// </summary>
        internal static readonly Color Paper = Tone(SilkMenuStyle.Paper);
        internal static readonly Color Muted = Tone(SilkMenuStyle.Muted);
        internal static readonly Color Gold = Tone(SilkMenuStyle.Gold);
        internal static readonly Color Thread = Tone(SilkMenuStyle.Thread);
        /// <summary>
        /// Created lazily; hudAttempted makes the atlas load run once until Release, even when it
        /// failed.
        /// </summary>
        private static Texture2D hudAtlas, panelGradient, edgeArrow;
        private static bool hudAttempted;
        private static int framePixels;
        /// <summary>
        /// Font search state: fontScore -1 means nothing chosen, 20 or more stops further
        /// searching, nextFont throttles searches to one per 5 seconds of unscaled time, and
        /// fontSample is the sample the current choice was made for.
        /// </summary>
        private static Font font, systemFont;
        private static int fontScore = -1;
        private static string fontSample = "";
        private static float nextFont;
        private static GUIStyle cap, smallCap, slider, thumb, helpStyle;
        private static GUISkin skin;
        /// <summary>
        /// Reused by LabelFitted for measuring and drawing; its text is cleared after every use.
        /// </summary>
        private static readonly GUIContent fittedLabel = new GUIContent();
        private static readonly MenuTooltip helpDelay = new MenuTooltip();
        /// <summary>
        /// Last error message from art preparation or HUD atlas loading; Release sets it back to
        /// null.
        /// </summary>
        internal static string Failure { get; private set; }
        /// <summary>
        /// Maps 0–255 channels to Unity's 0–1 range, e.g. R 255 becomes 1.0 and 128 becomes about
        /// 0.502.
        /// </summary>
        internal static Color Tone(MenuTint c, float alpha = 1f) {
            return new Color(c.R / 255f, c.G / 255f, c.B / 255f, alpha);
        }
        internal static Font Font {
            get {
                string sample=LocalText.FontSample;
                // A new sample string means new characters to cover, so the old choice is dropped
                // and any OS font this class created is destroyed before searching again.
                if(fontSample!=sample) { if(systemFont) UnityEngine.Object.Destroy(systemFont);
                    systemFont=null;font=null; fontSample=sample;fontScore=-1;nextFont=0; }
                // A font scoring under 20 keeps being reconsidered, so a better face loaded later
                // by the game can still replace it.
                if(!font||fontScore<20) {
                    if(Time.unscaledTime<nextFont) return font ? font : GUI.skin.font;
                    nextFont=Time.unscaledTime+5;
                    int best=-1;
                    // Resources.FindObjectsOfTypeAll also finds hidden and don't-save fonts.
                    var allFonts=new List<Font>(Resources.FindObjectsOfTypeAll<Font>());
                    // Games sometimes ship only TMP derivatives. Probe their source faces too.
                    foreach(var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                        if(asset&&asset.sourceFontFile) allFonts.Add(asset.sourceFontFile);
                    // A candidate must contain 'A' and every sample character; the highest
                    // name-based score wins and ties keep the first found, so even a score-0 font
                    // is taken over nothing.
                    foreach(Font candidate in allFonts) {
                        if(!Supports(candidate,sample)) continue;
                        string name=candidate.name.ToLowerInvariant();
                        int score=name.Contains("perpetua")?40:name.Contains("trajan")?30:
                            name.Contains("garamond")?20:name.Contains("liberationserif")?10:0;
                        if(score>best){best=score;font=candidate;fontScore=score;}}
                    // Only when no loaded font covers the sample and none was kept does it fall
                    // back to fonts from the operating system.
                    if(best<0&&!font) {
                        // The list of OS font names is chosen by exact match of the sample string,
                        // with a default list for any other sample.
                        string[] names=sample=="遊設定あア"?new[]{"Yu Gothic","Meiryo","Hiragino Sans","Noto Sans CJK JP"}:
                            sample=="한글설정"?new[]{"Malgun Gothic","Apple SD Gothic Neo","Noto Sans CJK KR"}:sample=="设置远线"?new[]{"Microsoft YaHei","PingFang SC","Noto Sans CJK SC"}:sample=="設定遠線"?new[]{"Microsoft JhengHei","PingFang TC","Noto Sans CJK TC"}:new[]{"Georgia","Segoe UI","Liberation Serif","Noto Sans"};
                        Font system=Font.CreateDynamicFontFromOSFont(names,18);
                        if(Supports(system,sample)){
                            // The created font is hidden and unsaved and remembered in systemFont
                            // so it can be destroyed later; score 20 ends the search.
                            system.hideFlags=HideFlags.HideAndDontSave;font=systemFont=system;fontScore=20;}
                        else if(system) UnityEngine.Object.Destroy(system);}
                    else if(font && sample!="ñéÅß") fontScore=20;}
                return font ? font : GUI.skin.font;
            }
        }
        /// <summary>
        /// Rejects null or destroyed fonts; with an empty sample only the 'A' check applies.
        /// </summary>
        private static bool Supports(Font candidate,string sample){
            if(!candidate||!candidate.HasCharacter('A')) return false;
            foreach(char character in sample) if(!candidate.HasCharacter(character)) return false;
            return true;
        }
        /// <summary>
        /// Clones the active GUI.skin once and replaces its styles with copies, so the game's own
        /// skin is never edited.
        /// </summary>
        internal static GUISkin Skin {
            get {
                if (!skin) {
                    skin = UnityEngine.Object.Instantiate(GUI.skin);
                    skin.hideFlags = HideFlags.HideAndDontSave;
                    skin.label = new GUIStyle(skin.label) { font=Font, fontSize=17, wordWrap=true };
                    skin.label.normal.textColor = Paper;
                    skin.toggle = new GUIStyle(skin.toggle) { font=Font, fontSize=16, wordWrap=true };
                    skin.horizontalSlider.margin = new RectOffset(3,3,10,10);
                    skin.textField=new GUIStyle(skin.textField){font=Font,fontSize=17,fixedHeight=36,
                        padding=new RectOffset(8,8,6,4),richText=false};
                    // Text fields get no background; TextField draws an underline in its place.
                    foreach(GUIStyleState state in new[] {skin.textField.normal,skin.textField.hover,
                        skin.textField.active,skin.textField.focused}){state.background=null;state.textColor=Paper;}
                    skin.settings.cursorColor=Paper;
                    skin.settings.selectionColor=Tone(SilkMenuStyle.Selected,0.9f);
                    skin.verticalScrollbar=new GUIStyle(GUIStyle.none){fixedWidth=12,margin=new RectOffset(4,1,2,2)};
                    skin.verticalScrollbarThumb=new GUIStyle(GUIStyle.none){fixedWidth=6,border=new RectOffset(),
                        margin=new RectOffset(3,3,0,0)};
                    // The thumb uses the white texture so it is visible and takes GUI.color as its
                    // tint.
                    foreach(GUIStyleState state in new[] {skin.verticalScrollbarThumb.normal,
                        skin.verticalScrollbarThumb.hover,skin.verticalScrollbarThumb.active})
                        state.background=Texture2D.whiteTexture;
                    // Textless, zero-height arrow buttons.
                    skin.verticalScrollbarUpButton=new GUIStyle(GUIStyle.none){fixedHeight=0};
                    skin.verticalScrollbarDownButton=new GUIStyle(GUIStyle.none){fixedHeight=0}; }
                // Fonts are reassigned on every call because Font can change after the skin was
                // built.
                Font face = Font; skin.font = face; skin.label.font = skin.toggle.font =
                    skin.textField.font = face; return skin;
            }
        }
        /// <summary>
        /// Returns a new style based on whatever GUI.skin is active; callers keep the result (cap,
        /// smallCap, helpStyle) instead of rebuilding it each frame.
        /// </summary>
        internal static GUIStyle LabelStyle(int size,TextAnchor anchor=TextAnchor.MiddleLeft){
            return new GUIStyle(GUI.skin.label){font=Font,fontSize=size,alignment=anchor,wordWrap=true,
                richText=false,normal={textColor=Paper}};}
        /// <summary>
        /// Copies the art failure only when it is non-empty, so an earlier message is not wiped.
        /// </summary>
        internal static void Prepare() { EquipmentSilkArt.Prepare(); if(EquipmentSilkArt.Failure.Length>0) Failure=EquipmentSilkArt.Failure; }
        internal static void WindowFill(Rect r){
            if(!panelGradient){panelGradient=new Texture2D(1,128,TextureFormat.RGBA32,false);
                panelGradient.name="Cyrorix.SilkInk";panelGradient.filterMode=FilterMode.Bilinear;
                panelGradient.wrapMode=TextureWrapMode.Clamp;panelGradient.hideFlags=HideFlags.HideAndDontSave;
                // Texture row 0 takes Background(1.0) and row 127 takes Background(0.0), with
                // bilinear filtering smoothing the steps.
                for(int y=0;y<128;y++) panelGradient.SetPixel(0,y,Tone(SilkMenuStyle.Background(1-y/127.0),1));
                panelGradient.Apply(false,true);}
            // White drawing color keeps the caller's tint off the gradient.
            Color old=GUI.color; GUI.color=Color.white;
            try{GUI.DrawTexture(r,panelGradient);} finally{GUI.color=old;}
        }
        internal static void Panel(Rect r, bool dim = true, bool ornament = true) {
            Prepare();
            if (dim) {
                Matrix4x4 old = GUI.matrix;
                // The identity matrix makes the dim cover the whole screen even when the caller
                // scales GUI.matrix.
                try { GUI.matrix = Matrix4x4.identity;
                    Solid(new Rect(0,0,Screen.width,Screen.height), new Color(0.04f,0.065f,0.055f,0.28f)); }
                finally { GUI.matrix = old; }
            }
            WindowFill(r);
            Frame(r, EquipmentSilkArt.Alpha(Thread,0.65f), 36);
            // A 200x24 ornament centered horizontally, 72 units below the panel's top.
            if (ornament) Ornament(new Rect(r.center.x - 100, r.y + 72, 200, 24));
        }
        internal static void Ornament(Rect r) { EquipmentSilkArt.Glyph(r, EquipmentGlyph.Title, Gold,false,false); }
        /// <summary>
        /// Builds the 16x16 arrow mask once, then draws it rotated about `at` toward `direction`;
        /// the -8..8 rect centers it on that point.
        /// </summary>
        internal static void EdgeArrow(Vector2 at,Vector2 direction,Color tint){
            if(!edgeArrow){edgeArrow=new Texture2D(16,16,TextureFormat.RGBA32,false);
                edgeArrow.name="Cyrorix.EdgeArrow";edgeArrow.filterMode=FilterMode.Bilinear;
                edgeArrow.wrapMode=TextureWrapMode.Clamp;edgeArrow.hideFlags=HideFlags.HideAndDontSave;
                // Rows are top-down.
                for(int y=0;y<16;y++) for(int x=0;x<16;x++) edgeArrow.SetPixel(x,15-y,
                    new Color(1,1,1,Core.EdgeArrow.Pixel(x,y)?1:0));
                edgeArrow.Apply(false,true);}
            Matrix4x4 old=GUI.matrix; Color oldColor=GUI.color;
            // The rotation is multiplied after the current matrix, so any scale the caller set
            // still applies.
            try{GUI.color=tint;GUI.matrix=old*Matrix4x4.TRS(new Vector3(at.x,at.y,0),Quaternion.Euler(0,0,(float)Core.EdgeArrow.Angle(direction.x,direction.y)),Vector3.one);
                GUI.DrawTexture(new Rect(-8,-8,16,16),edgeArrow);}finally{GUI.matrix=old;GUI.color=oldColor;}
        }
        /// <summary>
        /// Offsets MenuBounds by (x, y) and keeps its size.
        /// </summary>
        internal static Rect At(MenuBounds b, float x, float y) {
            return new Rect(x + b.X, y + b.Y, b.Width, b.Height);
        }
        internal static void Rule(Rect r, Color tint) {
            if (r.width <= 0f) return;
            // Width is rounded up and clamped, e.g. 300.2 gives a 301-pixel texture; widths over
            // 2048 stretch the 2048 one.
            int width = Mathf.Clamp(Mathf.CeilToInt(r.width), 2, 2048);
            if(!threads.TryGetValue(width, out Texture2D thread)) {
                // At 32 entries every cached rule is destroyed rather than only the oldest.
                if(threads.Count>=32){foreach(Texture2D stale in threads.Values)UnityEngine.Object.Destroy(stale);threads.Clear();}
                thread=new Texture2D(width,1,TextureFormat.RGBA32,false);
                thread.name="Cyrorix.MenuThread";thread.filterMode=FilterMode.Bilinear;thread.wrapMode=TextureWrapMode.Clamp;
                thread.hideFlags=HideFlags.HideAndDontSave;
                for(int x=0;x<width;x++)thread.SetPixel(x,0,new Color(1,1,1,MenuFrameLayout.ThreadAlpha(x,width)));
                thread.Apply(false,true);threads.Add(width,thread);}
            Color old = GUI.color; GUI.color = tint;
            // Drawn one unit tall at the rect's vertical center, whatever the rect height.
            try { GUI.DrawTexture(new Rect(r.x, r.center.y, r.width, 1f), thread); }
            finally { GUI.color = old; }
        }
        /// <summary>
        /// Every state loses its background because Surface and Frame draw the look; the style only
        /// supplies text layout and color.
        /// </summary>
        internal static GUIStyle ButtonStyle(GUIStyle source) {
            GUIStyle s = new GUIStyle(source) { font=Font, fontSize=17, fontStyle=FontStyle.Bold,
                fixedHeight=40, alignment=TextAnchor.MiddleCenter, padding=new RectOffset(12,12,5,5),
                border=new RectOffset(), wordWrap=true, richText=false };
            foreach(GUIStyleState state in new []{s.normal,s.hover,s.active,s.focused,s.onNormal,s.onHover,s.onActive,s.onFocused})
            { state.background=null;state.textColor=Paper;}
            return s;
        }
        /// <summary>
        /// Reserves a full-width layout row of the style's fixed height, or 40 when it has none.
        /// </summary>
        internal static bool Button(string label, GUIStyle style, bool selected = false, string id = null) {
            Rect r = GUILayoutUtility.GetRect(GUIContent.none, style,
                GUILayout.Height(style.fixedHeight > 0 ? style.fixedHeight : 40), GUILayout.ExpandWidth(true));
            return Button(r, label, style, selected, id);
        }
        internal static bool Button(Rect r, string label, GUIStyle style, bool selected=false,string id=null,string help=null){
            // The id defaults to the label, so two buttons with the same label and no id share one
            // navigation entry.
            string stable=id??label;
            PanelNavigation nav=PanelNavigation.Current;
            nav?.Register(stable, r, MenuControlKind.Button);
            nav?.Hover(stable,r);
            bool hover=GUI.enabled&&r.Contains(Event.current.mousePosition);
            // Player buttons keep a compact highlight instead of the framed surface.
            bool compactSelection=stable.StartsWith("player:",StringComparison.Ordinal);
            Color goldHover=GUI.enabled?Gold:EquipmentSilkArt.Alpha(Muted,0.45f);
            if(!compactSelection) Surface(r,hover,selected);
            else if(selected||hover){
                // Compact buttons get an inset fill and a short gold underline instead of the
                // framed surface.
                Solid(new Rect(r.x+4,r.y+3,r.width-8,r.height-6),Tone(selected?SilkMenuStyle.Selected:SilkMenuStyle.Hover,1));
                Rule(new Rect(r.x+18,r.yMax-3,r.width-36,1),goldHover);
            }
            if (selected&&!compactSelection) EquipmentSilkArt.Glyph(new Rect(r.x+6,r.center.y-7,14,14),EquipmentGlyph.Pointer,goldHover,false,false);
            // The raw hint goes to navigation, and its localized form becomes the IMGUI tooltip.
            string tip=help??MenuHints.For(stable,label);
            nav?.HelpFor(stable,tip);
            bool answered=FittedButton(r,new GUIContent(LocalText.T(label),LocalText.T(tip)),style);
            if(answered)nav?.Mouse(stable);
            nav?.Mark(stable, r);
            // Activate is asked after Mark, so navigation can report a press for this control in
            // the same pass.
            bool clicked=answered||(nav?.Activate(stable)??false);
            // The close button plays the back sound; every other click plays submit.
            if(clicked)NativeMenuAudio.Play(stable=="panel:close"?MenuSound.Close:MenuSound.Submit); return clicked;
        }
        internal static void Surface(Rect r, bool hover, bool selected) {
            // The fill is inset 2 units so the frame line drawn next stays visible around it.
            Solid(new Rect(r.x+2,r.y+2,r.width-4,r.height-4), Tone(selected ? SilkMenuStyle.Selected : hover ? SilkMenuStyle.Hover : SilkMenuStyle.Well));
            Color thread=EquipmentSilkArt.Alpha(selected||hover?Paper:Thread,selected||hover?0.95f:0.62f);
            Frame(r,thread,21);
            // The pointer shows on hover only when unselected; selected buttons draw their own
            // pointer in Button.
            if(hover&&!selected)EquipmentSilkArt.Glyph(new Rect(r.x+7,r.center.y-6,12,12),EquipmentGlyph.Pointer,Gold,false,false);
        }
        internal static void Frame(Rect r,Color tint,float limit=21){
            // Size is rounded and clamped to 2..2048 by 2..1536, e.g. 301.4x40.6 becomes a 301x41
            // texture stretched over the rect.
            int rawWidth=Mathf.Clamp(Mathf.RoundToInt(r.width),2,2048),rawHeight=Mathf.Clamp(Mathf.RoundToInt(r.height),2,1536);
            int corner=Math.Max(1,(int)MenuFrameLayout.Corner(rawWidth,rawHeight,limit));
            // Without corner data from EquipmentSilkArt nothing is drawn.
            var key=(rawWidth,rawHeight,corner);float[] corners=EquipmentSilkArt.FrameCorner();if(corners==null) return;
            if(!frames.TryGetValue(key,out Texture2D texture)){
                // 32 distinct sizes and a 24 MB RGBA32 ceiling keep the frame cache bounded.
                if(frames.Count>=32||framePixels+rawWidth*rawHeight>6291456) ReleaseFrames();
                var bits=MenuFrameLayout.Mask(rawWidth,rawHeight,corner,corners);var pixels=new Color32[bits.Length];
                for(int source=0;source<rawHeight;source++)for(int x=0;x<rawWidth;x++)
                    pixels[(rawHeight-1-source)*rawWidth+x]=new Color32(255,255,255,bits[source*rawWidth+x]);
                texture=new Texture2D(rawWidth,rawHeight,TextureFormat.RGBA32,false);
                texture.name="Cyrorix.MenuFrame";texture.filterMode=FilterMode.Bilinear;texture.wrapMode=TextureWrapMode.Clamp;
                texture.hideFlags=HideFlags.HideAndDontSave;texture.SetPixels32(pixels);texture.Apply(false,true);
                frames.Add(key,texture);framePixels+=rawWidth*rawHeight;}
            Color old=GUI.color;GUI.color=tint;try{GUI.DrawTexture(r,texture);}finally{GUI.color=old;}
        }
        private static void ReleaseFrames(){foreach(Texture2D texture in frames.Values)UnityEngine.Object.Destroy(texture);frames.Clear();framePixels=0;}
        internal static void ResetHelp(){helpDelay.Reset();}
        /// <summary>
        /// Works only during Repaint; disallowed help resets the delay so it restarts when help is
        /// allowed again.
        /// </summary>
        internal static void Help(string description,float scale,bool allowed=true){
            if(Event.current.type!=EventType.Repaint)return;
            if(!allowed){helpDelay.Reset();return;}
            var text=LocalText.T(description);
            // MenuTooltip decides from the text and time whether the delay has passed.
            if(!helpDelay.Ready(text,Time.unscaledTime))return;
            // Sizes are in scaled units: screen 1920 at scale 1.5 gives min(350, 1256) = 350 wide
            // with 318 for text; a 400-wide screen at scale 1 gives 376.
            float width=Mathf.Min(350,Screen.width/scale-24),contentWidth=width-32;
            helpStyle??=LabelStyle(16);helpStyle.font=Font;
            float height=helpStyle.CalcHeight(new GUIContent(text),contentWidth)+30;
            // Navigation's anchor wins over the mouse so controller focus places help next to the
            // focused control.
            Vector2 aim=PanelNavigation.Current?.HelpAnchor??Event.current.mousePosition;
            MenuBounds bounds=MenuTooltip.Place(aim.x,aim.y,width,height,Screen.width/scale,Screen.height/scale);
            if(!bounds.Valid)return;
            Rect box=At(bounds,0,0); Solid(box,Tone(SilkMenuStyle.Well));
            // Drawn as a selected surface to match highlighted controls.
            Surface(box,false,true);
            GUI.Label(new Rect(box.x+16,box.y+12,box.width-32,box.height-24),text,helpStyle);
        }
        private static bool FittedButton(Rect r, GUIContent content, GUIStyle style) {
            int old = style.fontSize;
            try {
                while (style.fontSize > 12 && style.CalcHeight(content, r.width) > r.height) style.fontSize--;
                return GUI.Button(r, content, style);
            } finally { style.fontSize = old; }
        }
        /// <summary>
        /// Shrinks by width on one line down to `minimum`; a label still too wide at that size is
        /// drawn anyway.
        /// </summary>
        internal static void LabelFitted(Rect rect,string label,GUIStyle style,int minimum=11,bool localize=true){
            int old=style.fontSize;fittedLabel.text=localize?LocalText.T(label):label;
            try{while(style.fontSize>minimum&&style.CalcSize(fittedLabel).x>rect.width)style.fontSize--;
                GUI.Label(rect,fittedLabel,style);}finally{style.fontSize=old;fittedLabel.text="";}
        }
        /// <summary>
        /// Waiting shows an ellipsis and the selected look; binding texts over 13 characters use
        /// the 12-point style.
        /// </summary>
        internal static bool KeyCap(Rect r, string label, bool waiting=false, bool selected=false,string id=null) {
            cap??=LabelStyle(16,TextAnchor.MiddleCenter);
            smallCap??=LabelStyle(12,TextAnchor.MiddleCenter);
            bool hover=GUI.enabled&&r.Contains(Event.current.mousePosition);
            Surface(r,hover,waiting||selected);
            cap.font=smallCap.font=Font;
            string stable=id??label;PanelNavigation nav=PanelNavigation.Current;nav?.Register(stable,r,MenuControlKind.Button);
            string displayed=waiting?"…":LocalText.Binding(label);
            nav?.Hover(stable,r);
            // Hints for key caps are looked up under a "bind:" prefix, separate from plain button
            // hints.
            nav?.HelpFor(stable,MenuHints.For("bind:"+stable,label));
            bool answered=GUI.Button(r,new GUIContent(displayed,LocalText.T(MenuHints.For("bind:"+stable,label))),displayed.Length>13?smallCap:cap);if(answered)nav?.Mouse(stable);
            nav?.Mark(stable, r);
            bool clicked=answered||(nav?.Activate(stable)??false);
            if(clicked)NativeMenuAudio.Play(MenuSound.Submit); return clicked;
        }
        /// <summary>
        /// Eight 6-unit strokes form corner brackets around r without filling it.
        /// </summary>
        internal static void Focus(Rect r) {
            Color tint=EquipmentSilkArt.Alpha(Gold,0.95f);
            Solid(new Rect(r.x,r.y,6,1),tint);Solid(new Rect(r.x,r.y,1,6),tint);
            Solid(new Rect(r.xMax-6,r.y,6,1),tint);Solid(new Rect(r.xMax-1,r.y,1,6),tint);
            Solid(new Rect(r.x,r.yMax-1,6,1),tint);Solid(new Rect(r.x,r.yMax-6,1,6),tint);
            Solid(new Rect(r.xMax-6,r.yMax-1,6,1),tint);Solid(new Rect(r.xMax-1,r.yMax-6,1,6),tint);
        }
        internal static bool Toggle(string id, string label, bool value, GUIStyle style, string help=null,
            EquipmentGlyph? glyph = null) {
            // A 44-unit row with an invisible full-row button catches clicks while the text and
            // glyphs are drawn on top.
            Rect row = GUILayoutUtility.GetRect(200, 44, GUILayout.ExpandWidth(true));
            PanelNavigation nav=PanelNavigation.Current;
            nav?.Register(id, row, MenuControlKind.Button); nav?.Hover(id,row);
            string tip=help??MenuHints.For(id,label);nav?.HelpFor(id,tip);
            Surface(row, GUI.enabled && row.Contains(Event.current.mousePosition), false);
            bool answered=GUI.Button(row,new GUIContent("",LocalText.T(tip)),GUIStyle.none);
            if(answered)nav?.Mouse(id);
            bool enabled=GUI.enabled;
            Solid(new Rect(row.x+8,row.yMax-1,row.width-16,1),EquipmentSilkArt.Alpha(Thread,0.16f));
            Color old = GUI.color;
            try {
                GUI.color = enabled ? Color.white : Muted;
                // A glyph pushes the label right to 45; the label leaves 108 units on the right
                // for the value text and state glyph.
                float x = glyph.HasValue ? 45 : 12;
                if (glyph.HasValue) EquipmentSilkArt.Glyph(new Rect(row.x + 13, row.center.y - 11, 22, 22),
                    glyph.Value, enabled ? Paper : Muted,false,false);
                LocalText.Label(new Rect(row.x + x, row.y+4, row.width - x - 108, row.height-8), label, style);
                LocalText.Label(new Rect(row.xMax - 91, row.y+4, 46, row.height-8), value ? "Sí" : "No", style);
                EquipmentSilkArt.Glyph(new Rect(row.xMax - 37, row.center.y - 11, 22, 22),
                    value ? EquipmentGlyph.YesOn : EquipmentGlyph.NoOff, enabled ? (value ? Gold : Muted) :
                    EquipmentSilkArt.Alpha(Muted,0.45f),false,false);
            } finally { GUI.color = old; }
            nav?.Mark(id, row);
            bool changed=answered||(nav?.Activate(id)??false);
            if(changed)NativeMenuAudio.Play(MenuSound.Submit);
            // Returns the flipped value when clicked or activated, otherwise the input.
            return changed ? !value : value;
        }
        internal static float Slider(string id, string label, float value, float min, float max,
            float step, string suffix,
            GUIStyle labelStyle, GUIStyle valueStyle, GUIStyle buttonStyle,string displayValue=null) {
            // The incoming value is snapped with step 0 before drawing and comparing.
            value=(float)MenuValue.Snap(value,min,max,0);
            Rect container = GUILayoutUtility.GetRect(200, 66, GUILayout.ExpandWidth(true));
            PanelNavigation nav=PanelNavigation.Current;
            nav?.Register(id,container,MenuControlKind.Slider);
            // Only a mouse press inside the container counts as a mouse selection, since dragging
            // uses no IMGUI button.
            if(Event.current.type==EventType.MouseDown&&container.Contains(Event.current.mousePosition))nav?.Mouse(id);
            nav?.HelpFor(id,MenuHints.For(id,label));
            LocalText.Label(new Rect(container.x+12,container.y,container.width-132,30),new GUIContent(label,MenuHints.For(id,label)),labelStyle);
            LocalText.Label(new Rect(container.xMax-118,container.y,106,30),displayValue??(value.ToString("0.##")+suffix),valueStyle);
            slider ??= new GUIStyle(GUIStyle.none) { fixedHeight=24 };
            thumb ??= new GUIStyle(GUIStyle.none) { fixedWidth=22, fixedHeight=24 };
            Rect rail = new Rect(container.x+48, container.y+33, container.width-96, 24);
            // The IMGUI slider is drawn with empty styles; the rail, fill and needle below are
            // painted over it.
            float shown = GUI.HorizontalSlider(rail, value, min, max, slider, thumb);
            Color tint=EquipmentSilkArt.Alpha(Thread,GUI.enabled?0.42f:0.22f);
            Color indicator=GUI.enabled?Gold:Muted;
            Solid(new Rect(rail.x+10,rail.center.y,rail.width-20,1),tint);
            // Equal or reversed bounds give fraction 0 instead of dividing by zero; e.g. min 0,
            // max 10, value 2.5 on a 400-wide rail puts the needle 10 + 380*0.25 = 105 units in.
            float fraction=max>min?Mathf.Clamp01((shown-min)/(max-min)):0;
            float needleX=rail.x+10+(rail.width-20)*fraction;
            Solid(new Rect(rail.x+10,rail.center.y-1,(rail.width-20)*fraction,2),indicator);
            EquipmentSilkArt.Glyph(new Rect(needleX-7,rail.center.y-9,14,18),EquipmentGlyph.Needle,indicator,false,false);
            int delta=nav?.Adjustment(id)??0;
            // The minus and plus buttons override any navigation adjustment in the same pass.
            if(Step(new Rect(container.x+10,container.y+30,30,30), "−", buttonStyle))delta=-1;
            if(Step(new Rect(container.xMax-40,container.y+30,30,30), "+", buttonStyle))delta=1;
            if(delta!=0) shown=(float)MenuValue.Adjust(shown,min,max,step,delta);
            else if(Math.Abs(shown-value)>0.00001f)shown=(float)MenuValue.Snap(shown,min,max,step);
            nav?.Mark(id,container);
            // The slider sound plays only when the returned value differs from the snapped input.
            if(Math.Abs(shown-value)>0.00001f)NativeMenuAudio.Play(MenuSound.Slider);
            return shown;
        }
        private static bool Step(Rect r, string label, GUIStyle style) {
            // The tooltip key is picked from the label, so only "+" gets the increase text.
            return GUI.Button(r,new GUIContent(label,LocalText.T(label=="+"?"Aumentar":"Reducir")),style);
        }
        internal static string TextField(string id, string value, int limit, float width) {
            Rect r = GUILayoutUtility.GetRect(width, 36, GUILayout.Width(width)); PanelNavigation nav=PanelNavigation.Current;
            nav?.Register(id,r,MenuControlKind.Text);
            if(Event.current.type==EventType.MouseDown&&r.Contains(Event.current.mousePosition))nav?.Mouse(id);
            // The control name must be set just before GUI.TextField so FocusControl(id) can find
            // it when navigation activates the field.
            Solid(new Rect(r.x,r.yMax-1,r.width,1),EquipmentSilkArt.Alpha(Thread,0.65f)); GUI.SetNextControlName(id);
            if(nav?.Activate(id)==true)GUI.FocusControl(id); string edited=GUI.TextField(r, value, limit);
            nav?.Mark(id, r); return edited;
        }
        /// <summary>
        /// A 20-unit full-width row with the rule inset 12 units per side.
        /// </summary>
        internal static void Divider() { Rect r = GUILayoutUtility.GetRect(1, 20, GUILayout.ExpandWidth(true));
            Rule(new Rect(r.x+12,r.y,r.width-24,r.height),EquipmentSilkArt.Alpha(Thread,0.3f)); }
        /// <summary>
        /// Draws three tinted blocks placed at fractions of r; when full, two dark blocks are added
        /// inside the center one, and when not full the tint drops to 20% of its alpha.
        /// </summary>
        internal static void Mask(Rect r, Color tint, bool full) {
            tint.a *= full ? 1 : 0.2f;
            Solid(new Rect(r.x+r.width*0.19f,r.y+r.height*0.22f,r.width*0.62f,r.height*0.68f), tint);
            Solid(new Rect(r.x+r.width*0.12f,r.y,r.width*0.16f,r.height*0.45f), tint);
            Solid(new Rect(r.x+r.width*0.72f,r.y,r.width*0.16f,r.height*0.45f), tint);
            if(full){Solid(new Rect(r.x+r.width*0.27f,r.y+r.height*0.43f,r.width*0.13f,r.height*0.17f),
                    new Color(0.02f,0.025f,0.03f));
                Solid(new Rect(r.x+r.width*0.6f,r.y+r.height*0.43f,r.width*0.13f,r.height*0.17f),
                    new Color(0.02f,0.025f,0.03f)); }
        }
        /// <summary>
        /// Tinting the white texture gives a flat fill of any color.
        /// </summary>
        internal static void Solid(Rect r, Color color) {
            Color old=GUI.color; GUI.color=color;
            try { GUI.DrawTexture(r,Texture2D.whiteTexture); } finally { GUI.color=old; }
        }
        /// <summary>
        /// Returns false when there is no texture so the caller can draw a substitute; e.g. a
        /// 200x100 texture in a 50x50 box draws 50x25, centered vertically.
        /// </summary>
        internal static bool NativeIcon(Rect rect,NativeHudArt.Image image,Color tint){
            Texture2D texture=image?.Texture;if(!texture)return false;
            // HUD icons preserve aspect ratio: contain the artwork in the given box.
            float ratio=(float)texture.width/texture.height;
            Rect drawn=ratio>rect.width/rect.height
                ?new Rect(rect.x,rect.center.y-rect.width/ratio*0.5f,rect.width,rect.width/ratio)
                :new Rect(rect.center.x-rect.height*ratio*0.5f,rect.y,rect.height*ratio,rect.height);
            Color old=GUI.color;try{GUI.color=tint;GUI.DrawTexture(drawn,texture);}finally{GUI.color=old;}
            return true;
        }
        internal static void HudGlyph(Rect rect, int glyph, Color tint) {
            if (!hudAttempted) {
                hudAttempted = true;
                try {
                    // The atlas is read fully into memory, because Stream.Read may return fewer
                    // bytes than asked, and decoded once.
                    using(Stream source=Assembly.GetExecutingAssembly().GetManifestResourceStream("SilksongCyrorix.Hud.Atlas")) {
                        if(source==null) throw new InvalidOperationException("Missing HUD ornament.");
                        byte[] bytes=new byte[source.Length]; int offset=0;
                        while(offset<bytes.Length){int count=source.Read(bytes,offset,bytes.Length-offset);if(count<=0)throw new InvalidOperationException("Incomplete HUD ornament.");offset+=count;}
                        hudAtlas=new Texture2D(2,2,TextureFormat.RGBA32,false);
                        hudAtlas.name="Cyrorix.HudFallback";hudAtlas.filterMode=FilterMode.Bilinear;
                        hudAtlas.wrapMode=TextureWrapMode.Clamp;hudAtlas.hideFlags=HideFlags.HideAndDontSave;
                        if(!ImageConversion.LoadImage(hudAtlas,bytes,true)) throw new InvalidOperationException("Could not decode HUD ornament.");
                    }
                } catch(Exception error){Failure=error.Message;if(hudAtlas)UnityEngine.Object.Destroy(hudAtlas);hudAtlas=null;}
            }
            if (!hudAtlas) return;
            // Glyphs 0–7 are quarter cells counted from the top-left, e.g. glyph 5 uses x 0.25, y
            // 0.5; 8 and above use full-width strips, 8 at y 0.25 and all others at y 0.
            Rect uv = glyph < 8 ? new Rect((glyph%4)*0.25f,1-((glyph/4)+1)*0.25f,0.25f,0.25f)
                : new Rect(0,glyph==8?0.25f:0f,1,0.25f);
            Color old=GUI.color; GUI.color=tint;
            try { GUI.DrawTextureWithTexCoords(rect,hudAtlas,uv,true); }
            finally { GUI.color=old; }
        }
        /// <summary>
        /// Resets every lazy field to its first-use state so the next draw rebuilds textures, skin
        /// and font from scratch.
        /// </summary>
        internal static void Release() {
            EquipmentSilkArt.Release();
            ReleaseFrames();
            if(edgeArrow)UnityEngine.Object.Destroy(edgeArrow);edgeArrow=null;
            if(panelGradient)UnityEngine.Object.Destroy(panelGradient);panelGradient=null;
            foreach(Texture2D thread in threads.Values)UnityEngine.Object.Destroy(thread);threads.Clear();
            if (hudAtlas) UnityEngine.Object.Destroy(hudAtlas); hudAtlas=null; hudAttempted=false;
            if (skin) UnityEngine.Object.Destroy(skin); skin=null;
            if(systemFont)UnityEngine.Object.Destroy(systemFont);systemFont=null;
            font=null;fontSample="";fontScore=-1;nextFont=0;
            helpStyle=null;thumb=null;slider=null;smallCap=null;cap=null;helpDelay.Reset();
            Failure = null;
        }
    }


}
