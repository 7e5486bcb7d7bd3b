/*
 * Draws a scaled, draggable IMGUI options window for the sky mod and writes each change straight
 * into the shared Settings config entries, so edits apply as soon as they are made. Draw runs once
 * per IMGUI event. It rebuilds the themed private skin only when needed, places the window from a
 * saved normalized position, handles dragging, and then draws one of five tab bodies or the aurora
 * colour picker inside a scroll view. The window's interactive state is kept in fields across
 * events: held repeat buttons, the drag, the open picker, and tab and colour-count snapshots taken
 * on Layout events. Keeping these snapshots means Layout and the events that follow it draw the
 * same controls. The class owns the skin clone and every texture it creates, and Dispose frees
 * them; BuildSkin also calls Dispose before each rebuild.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AstralSkies
{
    internal sealed class SkyOptionsUI : IDisposable
    {
        private readonly Settings settings;
        private readonly GameApi api;
        /// <summary>
        /// Cloned from the current GUI.skin and restyled; it is rebuilt only when the theme or
        /// language recorded below changes.
        /// </summary>
        private GUISkin skin;
        private GUIStyle title;
        private GUIStyle subtitle;
        private GUIStyle section;
        private GUIStyle button;
        private GUIStyle selected;
        private GUIStyle card;
        private GUIStyle selectedCard;
        private GUIStyle small;
        /// <summary>
        /// A 1x1 white texture that swatches tint through GUI.color to show any colour without
        /// creating a texture per colour.
        /// </summary>
        private Texture2D paletteWhite;
        /// <summary>
        /// A 1-based slot number that is put into the favorite notice text; only a save sets it.
        /// </summary>
        private int favoriteSlot;
        private string activeTheme;
        private Color accent;
        private Vector2 scroll;
        /// <summary>
        /// Index of the chosen tab: 0 to 3 are the top row of buttons and 4 is the separate
        /// DeepNorth button.
        /// </summary>
        private int tab;
        /// <summary>
        /// The IMGUI hot-control id taken by a hold button when its press began; 0 means no button
        /// is repeating.
        /// </summary>
        private int repeatControl;
        /// <summary>
        /// Set when a repeat is cancelled while it still owns a control, so the hot control is
        /// freed at the next ReleasePendingRepeat instead of in the middle of an event.
        /// </summary>
        private bool releaseRepeat;
        private bool dragging, synchronized;
        /// <summary>
        /// Both components are fractions from 0 to 1 of the free space around the window, not
        /// pixels. This keeps the window on screen when the resolution or scale changes.
        /// </summary>
        private Vector2 windowPosition, dragOffset;
        /// <summary>
        /// Time.frameCount of the last drag event. DragWindow uses it to end a drag whose mouse-up
        /// was never seen.
        /// </summary>
        private int dragEventFrame;
        private readonly AuroraColorPicker auroraPicker = new AuroraColorPicker();
        private Vector2 pickerReturnScroll;
        private string pickerHexDraft = string.Empty;
        /// <summary>
        /// Every texture made by Solid is added here so that Dispose can destroy it, because
        /// HideAndDontSave objects are not cleaned up with a scene.
        /// </summary>
        private readonly List<Texture2D> textures = new List<Texture2D>();
        /// <summary>
        /// Holds a translation key rather than text, so the notice follows language changes; empty
        /// means no notice.
        /// </summary>
        private string favoriteNotice = string.Empty;
        private readonly ButtonRepeat repeat = new ButtonRepeat();
        private string activeLanguage = string.Empty;
        /// <summary>
        /// Text typed into each aurora colour field, per slot 0 to 2.
        /// </summary>
        private readonly string[] auroraDrafts = new string[3];
        /// <summary>
        /// The config value and the preset each draft was last seeded from. AuroraColour compares
        /// them with the current values to decide whether to reseed the draft.
        /// </summary>
        private readonly string[] auroraSources = new string[3];
        private readonly string[] auroraDesigns = new string[3];
        /// <summary>
        /// Snapshots taken only on Layout events. The events that follow (Repaint, mouse) then
        /// build the same controls that Layout measured, even if a click changed the live value in
        /// between.
        /// </summary>
        private int layoutAuroraColors, layoutTab;
        private bool layoutColorPicker;
        /// <summary>
        /// The saved normalized position is read once here. From then on only drag ends and the
        /// centre button write it back.
        /// </summary>
        public SkyOptionsUI(Settings s, GameApi a)
        {
            settings = s;
            api = a;
            windowPosition = new Vector2(s.WindowX.Value, s.WindowY.Value);
        }
        private string T(string key)
        {
            return Translations.Get(key);
        }
        /// <summary>
        /// Makes a 1x1 solid texture and records it for Dispose. Apply(false,true) uploads the
        /// pixel without mipmaps and marks the texture no longer readable from script.
        /// </summary>
        private Texture2D Solid(Color c)
        {
            Texture2D t=new Texture2D(1,1,TextureFormat.RGBA32,false)
            {
                name="AstralSkies UI",
                hideFlags=HideFlags.HideAndDontSave
            };
            t.SetPixel(0,0,c);
            t.Apply(false,true);
            textures.Add(t);
            return t;
        }
        /// <summary>
        /// Parses an HTML-style colour string such as "#1A2B3E"; the success flag of the parse is
        /// not checked.
        /// </summary>
        private static Color Hex(string s)
        {
            Color c;
            ColorUtility.TryParseHtmlString(s,out c);
            return c;
        }
        /// <summary>
        /// Hover and focused states get the hover texture, active gets the pressed texture, and all
        /// "on" states reuse pressed or hover. As a result a toggled-on control looks held down.
        /// Text colour is set the same in all eight states.
        /// </summary>
        private void AllStates(GUIStyle s,Texture2D normal,Texture2D hover,Texture2D pressed,Color ink)
        {
            s.normal.background=normal;
            s.hover.background=hover;
            s.active.background=pressed;
            s.focused.background=hover;
            s.onNormal.background=pressed;
            s.onHover.background=hover;
            s.onActive.background=pressed;
            s.onFocused.background=hover;
            foreach(GUIStyleState state in new[] {s.normal,s.hover,s.active,s.focused,s.onNormal,s.onHover,s.onActive,s.onFocused})state.textColor=ink;
        }
        private void BuildSkin()
        {
            // Unity's bool conversion makes skin false once it has been destroyed, so a disposed
            // skin also causes a rebuild.
            if(skin && activeTheme==settings.Theme.Value && activeLanguage==Translations.Language)return;
            // Dispose also calls StopInteractions, so a theme or language change ends any drag
            // (saving the position) and closes the aurora picker.
            Dispose();
            activeTheme=settings.Theme.Value;
            activeLanguage=Translations.Language;
            // Any theme string other than these two gets the blue default colours.
            bool bronze=activeTheme=="Nordic Bronze",bloodMoon=activeTheme=="Blood Moon";
            Color dark=Hex(bronze?"#211D18":bloodMoon?"#23161D":"#101B2A"),
                panel=Hex(bronze?"#30291F":bloodMoon?"#36212C":"#1A2B3E");
            accent=Hex(bronze?"#E1B879":bloodMoon?"#F0A09A":"#8ACBD9");
            Color ivory=Hex("#F2F0EA"),muted=Hex("#BFC9D2");
            // Hover textures are 28% of the way from the panel colour to the accent, and pressed
            // textures 42%.
            Texture2D bg=Solid(dark),normal=Solid(panel),hover=Solid(Color.Lerp(panel,accent,.28f)),
                pressed=Solid(Color.Lerp(panel,accent,.42f));
            paletteWhite=Solid(Color.white);
            // Instantiating a copy means every style change below stays inside this window and
            // never alters the shared GUI.skin.
            skin=UnityEngine.Object.Instantiate(GUI.skin);
            skin.name="AstralSkies private skin";
            skin.hideFlags=HideFlags.HideAndDontSave;
            MenuFonts.Apply(skin);
            skin.label=new GUIStyle(skin.label){fontSize=16,wordWrap=true,fixedHeight=0,fixedWidth=0,
                padding=new RectOffset(0,0,4,4)};
            skin.label.normal.textColor=ivory;
            skin.box=new GUIStyle(skin.box){border=new RectOffset(),padding=new RectOffset(22,22,18,18)};
            AllStates(skin.box,bg,bg,bg,ivory);
            button=new GUIStyle(skin.button){fontSize=15,wordWrap=true,fixedHeight=0,stretchHeight=true,
                border=new RectOffset(),padding=new RectOffset(12,12,8,8),margin=new RectOffset(3,3,4,4)};
            AllStates(button,normal,hover,pressed,ivory);
            skin.button=button;
            // Uses the pressed texture for its normal state, so the current tab or option looks
            // held down and is shown in bold.
            selected=new GUIStyle(button);
            AllStates(selected,pressed,hover,pressed,ivory);
            selected.fontStyle=FontStyle.Bold;
            card=new GUIStyle(button){alignment=TextAnchor.MiddleLeft,fixedHeight=0};
            selectedCard=new GUIStyle(selected){alignment=TextAnchor.MiddleLeft,fixedHeight=0};
            title=new GUIStyle(skin.label){fontSize=30,fontStyle=FontStyle.Bold};
            title.normal.textColor=accent;
            subtitle=new GUIStyle(skin.label){fontSize=13};
            subtitle.normal.textColor=muted;
            small=new GUIStyle(subtitle){fontSize=14};
            section=new GUIStyle(skin.label){fontSize=14,fontStyle=FontStyle.Bold,padding=new RectOffset(0,0,14,8)};
            section.normal.textColor=accent;
            skin.verticalScrollbar=new GUIStyle(skin.verticalScrollbar){fixedWidth=12,border=new RectOffset()};
            AllStates(skin.verticalScrollbar,normal,normal,normal,ivory);
            skin.verticalScrollbarThumb=new GUIStyle(skin.verticalScrollbarThumb){border=new RectOffset(),
                fixedWidth=12};
            AllStates(skin.verticalScrollbarThumb,pressed,hover,pressed,ivory);
            // The scrollbar arrow buttons get a bare style with no background, which leaves only
            // the track and thumb visible.
            skin.verticalScrollbarUpButton=new GUIStyle{fixedHeight=0};
            skin.verticalScrollbarDownButton=new GUIStyle{fixedHeight=0};
            skin.horizontalSlider=new GUIStyle(skin.horizontalSlider){fixedHeight=8,
                margin=new RectOffset(5,5,12,12),border=new RectOffset()};
            AllStates(skin.horizontalSlider,normal,normal,normal,ivory);
            skin.horizontalSliderThumb=new GUIStyle(skin.horizontalSliderThumb){fixedWidth=18,fixedHeight=20,
                border=new RectOffset()};
            AllStates(skin.horizontalSliderThumb,pressed,hover,pressed,ivory);
        }
        /// <summary>
        /// Order matters here. Repeat state is released before any controls run, the skin is made
        /// ready, and the global GUI state is saved so that the finally block can restore it for
        /// other OnGUI code even if a tab body throws.
        /// </summary>
        public void Draw(SkyState state,Action close,string renderStatus,bool serverSynced)
        {
            synchronized=serverSynced;
            // Scrolling or relabelling moves content under a pointer that is still held, so any
            // running repeat is stopped rather than carried over to whatever control now sits
            // there.
            if(activeLanguage!=Translations.Language)CancelRepeat();
            if(Event.current.type==EventType.ScrollWheel)CancelRepeat();
            // Runs before any button handles this event, so a deferred release of the hot control
            // takes effect first.
            ReleasePendingRepeat();
            BuildSkin();
            GUISkin entrySkin=GUI.skin;
            Matrix4x4 entryMatrix=GUI.matrix;
            int entryDepth=GUI.depth;
            Color entryColor=GUI.color;
            try
            {
            // Read before GUI.matrix is changed; DragWindow receives it divided by screenScale so
            // that it is in the same units as the window rect.
            Vector2 actualMouse=Event.current.mousePosition;
            GUI.skin=skin;
            // OnGUI code with a lower depth is drawn on top, so this window renders above other
            // IMGUI layers.
            GUI.depth=-10000;
            GUI.color=Color.white;
            // Example: a 1440-pixel-high screen gives 1440/1080 = 1.33, which is inside the 0.75
            // to 2 clamp, and then it is multiplied by UiScale.
            float screenScale=Mathf.Clamp(Screen.height/1080f,.75f,2f)*settings.UiScale.Value;
            // Limits the scale so that the 620-unit window plus 32 pixels fits the width. An
            // 800-pixel-wide screen caps it at 768/620 = 1.24, and it never goes below 0.30.
            screenScale=Mathf.Min(screenScale,Mathf.Max(.30f,(Screen.width-32)/620f));
            // Height is 730 units unless the screen is too short. At 1080 pixels and scale 1,
            // (1080-32)/1 = 1048, so the height stays 730.
            float width=620f,height=Mathf.Min(730f,(Screen.height-32)/screenScale);
            GUI.matrix=Matrix4x4.Scale(new Vector3(screenScale,screenScale,1f));
            float margin=8f/screenScale;
            // Free space left around the window in scaled units. Example: 1920x1080 at scale 1
            // gives 1920-620-16 = 1284 and 1080-730-16 = 334, so a position of 0.5 puts the left
            // edge at 8+642 = 650.
            Vector2 available=new Vector2(
                Mathf.Max(0,Screen.width/screenScale-width-2*margin),
                Mathf.Max(0,Screen.height/screenScale-height-2*margin));
            Rect rect=new Rect(margin+available.x*windowPosition.x,
                margin+available.y*windowPosition.y,width,height);
            // Runs before BeginArea, so a mouse-down on the title is taken for dragging before the
            // controls inside the window see it, and the rect moves in the same event.
            DragWindow(ref rect,available,margin,actualMouse/screenScale);
            GUILayout.BeginArea(rect,skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(new GUIContent("ASTRAL SKIES",T("as_ui_drag_the_title_to_move_the_window")),
                title);
            GUILayout.FlexibleSpace();
            // The click is only recorded here. Closing happens after EndArea so that the layout
            // groups stay balanced.
            bool closeWindow=GUILayout.Button("×",button,GUILayout.Width(42));
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_nordic_observatory_ellavex"),subtitle);
            GUILayout.Label(renderStatus,small);
            GUILayout.Space(12);
            GUILayout.BeginHorizontal();
            string[] labels={T("as_ui_observation"),T("as_ui_sky"),T("as_ui_details"),
                T("as_ui_interface")};
            // Switching tabs stops repeats, closes the picker without restoring its scroll, and
            // starts the new tab scrolled to the top.
            for(int i=0;i<labels.Length;i++)
                if(GUILayout.Button(labels[i],tab==i?selected:button))
                {
                    CancelRepeat();
                    CancelAuroraPicker(false);
                    tab=i;
                    scroll=Vector2.zero;
                }
            GUILayout.EndHorizontal();
            if(GUILayout.Button(T("as_ui_deepnorth"),tab==4?selected:button))
            {
                CancelRepeat();
                CancelAuroraPicker(false);
                tab=4;
                scroll=Vector2.zero;
            }
            GUILayout.Space(8);
            // On Layout the live tab and picker state are copied into the snapshots. Every other
            // event draws from the snapshots, so a tab clicked during a mouse event shows from the
            // next Layout on.
            int visibleTab=layoutTab;
            if(Event.current.type==EventType.Layout)
            {
                visibleTab=layoutTab=tab;
                // The picker is closed on Layout when the DeepNorth tab is no longer shown, or
                // when its preset, colour count or slot colour no longer matches what it opened
                // with.
                if(tab!=4||!AuroraPickerContextValid())CancelAuroraPicker(false);
                layoutColorPicker=auroraPicker.IsOpen;
            }
            scroll=GUILayout.BeginScrollView(scroll,false,false);
            // While the picker is open it takes the place of the DeepNorth body inside the scroll
            // view.
            if(layoutColorPicker)AuroraPicker();
            else if(visibleTab==0)Observe(state);
            else if(visibleTab==1)Sky();
            else if(visibleTab==2)Details();
            else if (visibleTab==4)DeepNorth();
            else Interface();
            GUILayout.EndScrollView();
            GUILayout.Space(10);
            GUILayout.Label(T("as_ui_local_settings_saved_automatically"),subtitle);
            GUILayout.Label(T("as_ui_drag_the_title_to_move_f8_esc_close"),subtitle);
            GUILayout.EndArea();
            if(closeWindow)
            {
                // Cancels the picker (returning to its saved scroll) and ends any drag so the
                // position is saved before the caller closes the window.
                StopInteractions();
                close();
            }
            // Every mouse, wheel and key event is marked used while the window is drawn, whether
            // or not it fell inside the window, so later IMGUI handlers see it as consumed.
            if(Event.current.isMouse||Event.current.type==EventType.ScrollWheel||Event.current.isKey)
                Event.current.Use();
            }
            finally
            {
                GUI.skin=entrySkin;
                GUI.matrix=entryMatrix;
                GUI.depth=entryDepth;
                GUI.color=entryColor;
            }
        }
        /// <summary>
        /// pointer is in scaled window units. The handle covers the title row, starts 16 and 12
        /// units in, and stops 100 units short of the right edge so that it leaves room for the
        /// close button.
        /// </summary>
        private void DragWindow(ref Rect rect,Vector2 available,float margin,Vector2 pointer)
        {
            Event e=Event.current;
            Rect handle=new Rect(rect.x+16,rect.y+12,rect.width-100,48f);
            if(e.type==EventType.MouseDown && e.button==0 && handle.Contains(pointer))
            {
                dragging=true;
                dragEventFrame=Time.frameCount;
                // Offset between the pointer and the window corner at grab time, so the window
                // keeps its place under the pointer while it moves.
                dragOffset=pointer-rect.position;
                e.Use();
            }
            if(!dragging)return;
            if(e.type==EventType.MouseDrag && e.button==0)
            {
                dragEventFrame=Time.frameCount;
                Vector2 p=pointer-dragOffset;
                // Turns the pixel position back into a 0 to 1 fraction. With no free space on an
                // axis the window is centred at 0.5. Example: available 1284, margin 8, p.x 330
                // gives 322/1284 = 0.25.
                windowPosition.x=available.x>0?Mathf.Clamp01((p.x-margin)/available.x):.5f;
                windowPosition.y=available.y>0?Mathf.Clamp01((p.y-margin)/available.y):.5f;
                rect.position=new Vector2(margin+available.x*windowPosition.x,
                    margin+available.y*windowPosition.y);
                e.Use();
            }
            // A left mouse-up always ends the drag and saves the position, wherever the pointer
            // is.
            if(e.type==EventType.MouseUp && e.button==0)
            {
                StopDragging();
                e.Use();
            }
            else if((e.type==EventType.Layout||e.type==EventType.Repaint) &&
                Time.frameCount>dragEventFrame+1 && !Input.GetMouseButton(0))
            {
                StopDragging();
            }
        }
        /// <summary>
        /// The repeat is always cancelled, but the position is written to config only when a drag
        /// was actually active.
        /// </summary>
        public void StopDragging()
        {
            CancelRepeat();
            if(!dragging)return;
            dragging=false;
            SavePosition();
        }
        private void SavePosition()
        {
            settings.WindowX.Value=windowPosition.x;
            settings.WindowY.Value=windowPosition.y;
        }
        /// <summary>
        /// Reads the value once so the label, the style and the flipped value all agree within one
        /// event.
        /// </summary>
        private void Toggle(ConfigEntry<bool> entry,string key)
        {
            bool v=entry.Value;
            GUIStyle style=v?selectedCard:card;
            if(GUILayout.Button(
                (v ? "●  " : "○  ")+T(key)+"   "+(v ? T("as_ui_on") : T("as_ui_off")),style))
                entry.Value=!v;
        }
        private void DeepNorth()
        {
            GUILayout.Label(T("as_ui_aurora"),section);
            GUILayout.Label(T("as_ui_deepnorth_scope"),small);
            Toggle(settings.AuroraEnabled,"as_setting_auroraenabled");
            GUILayout.BeginHorizontal();
            // Each preset button shows as selected when AuroraPreset equals its untranslated name
            // and applies that name through ApplyAuroraDesign.
            if(GUILayout.Button(T("as_ui_aurora_vanilla"),
                settings.AuroraPreset.Value=="Vanilla"?selected:button))
                settings.ApplyAuroraDesign("Vanilla");
            if(GUILayout.Button(T("as_ui_aurora_custom"),
                settings.AuroraPreset.Value=="Custom"?selected:button))
                settings.ApplyAuroraDesign("Custom");
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The label is translated, but ApplyAuroraDesign and the selection test use the
            // untranslated design names.
            foreach(string design in new[] {"Curtains","Arcs"})
                if(GUILayout.Button(Translations.Value("aurora",design),
                    settings.AuroraPreset.Value==design?selected:button))
                    settings.ApplyAuroraDesign(design);
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_aurora_designs"),small);
            GUILayout.Label(T("as_ui_aurora_profiles"),small);
            Slider(settings.AuroraIntensity,"as_setting_auroraintensity",0,3,.05f,true);
            Slider(settings.AuroraBrightness,"as_setting_aurorabrightness",0,2,.05f);
            GUILayout.Label(T("as_ui_aurora_brightness_help"),small);
            Slider(settings.AuroraHue,"as_setting_aurorahue",-180,180,5);
            Slider(settings.AuroraSaturation,"as_setting_aurorasaturation",0,2,.05f,true);
            GUILayout.Label(T("as_ui_aurora_shape"),section);
            GUILayout.Label(T("as_ui_aurora_shape_help"),small);
            // The shape sliders are disabled for presets that AuroraDesign does not support. The
            // outer enabled state is saved and restored so that a disabled parent stays disabled.
            bool shapeEnabled=GUI.enabled;
            GUI.enabled=shapeEnabled&&AuroraDesign.Supported(settings.AuroraPreset.Value);
            Slider(settings.AuroraWidth,"as_setting_aurorawidth",.25f,3,.05f);
            Slider(settings.AuroraHeight,"as_setting_auroraheight",.25f,2,.05f);
            Slider(settings.AuroraDensity,"as_setting_auroradensity",0,3,.05f);
            GUI.enabled=shapeEnabled;
            GUILayout.Label(T("as_ui_aurora_gradient"),section);
            GUILayout.Label(T("as_ui_aurora_gradient_help"),small);
            GUILayout.BeginHorizontal();
            // Count 0 is labelled as using the design palette; counts 1 to 3 show that many colour
            // rows.
            for(int count=0;count<=3;count++)
                if(GUILayout.Button(count==0?T("as_ui_aurora_design_palette"):
                    Translations.Format("as_ui_aurora_colors_count",count),
                    settings.AuroraColorCount.Value==count?selected:button))
                    settings.AuroraColorCount.Value=count;
            GUILayout.EndHorizontal();
            // The row count comes from a Layout snapshot, so picking a different count in a mouse
            // event changes the number of rows only at the next Layout.
            if(Event.current.type==EventType.Layout)
                layoutAuroraColors=settings.AuroraColorCount.Value;
            for(int i=0;i<layoutAuroraColors;i++)AuroraColour(i);
            if(GUILayout.Button(T("as_ui_restore_aurora")))settings.ResetAurora();
        }
        private void AuroraColour(int index)
        {
            // Slot 0 maps to AuroraColor1 and 1 to AuroraColor2; any other index maps to
            // AuroraColor3.
            ConfigEntry<string> entry=index==0?settings.AuroraColor1:
                index==1?settings.AuroraColor2:settings.AuroraColor3;
            // The draft is reseeded only when the stored colour or the preset has changed since
            // the last seed. Typing survives repaints, but an applied preset, a reset or a picker
            // result replaces the text.
            if(auroraSources[index]!=entry.Value||
                auroraDesigns[index]!=settings.AuroraPreset.Value)
            {
                auroraSources[index]=entry.Value;
                auroraDesigns[index]=settings.AuroraPreset.Value;
                auroraDrafts[index]=entry.Value;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(Translations.Format("as_ui_aurora_color_number",index+1),small,
                GUILayout.Width(84));
            Rect preview=GUILayoutUtility.GetRect(30,28,GUILayout.Width(30));
            // Clicking the swatch opens the picker for this slot; the swatch shows the stored
            // value, not the draft.
            if(ColourSwatch(preview,Hex(entry.Value)))OpenAuroraPicker(index);
            // The 7-character limit fits "#RRGGBB".
            auroraDrafts[index]=GUILayout.TextField(auroraDrafts[index],7,GUILayout.MinWidth(90));
            // Apply is enabled only inside an enabled parent and while the draft is a valid hex
            // per AuroraMemory.ValidHex; the earlier enabled state is restored afterwards.
            bool valid=GUI.enabled && AuroraMemory.ValidHex(auroraDrafts[index]);
            bool enabled=GUI.enabled;
            GUI.enabled=valid;
            if(GUILayout.Button(T("as_ui_aurora_apply_color"),button))
                settings.SetAuroraColor(index,auroraDrafts[index]);
            GUI.enabled=enabled;
            GUILayout.EndHorizontal();
        }
        private void Sky()
        {
            GUILayout.Label(T("as_ui_shape_your_view"),section);
            GUILayout.BeginHorizontal();
            // A quick preset that shows the tree and both cloud layers again; the panorama button
            // below does the opposite.
            if(GUILayout.Button(T("as_ui_vanilla_astral_skies")))
            {
                settings.HideTree.Value=false;
                settings.SetClouds(true,true);
            }
            if(GUILayout.Button(T("as_ui_panorama")))
            {
                settings.HideTree.Value=true;
                settings.SetClouds(false,false);
            }
            GUILayout.EndHorizontal();
            Toggle(settings.HideTree,"as_setting_hidetree");
            Toggle(settings.ShowHighClouds,"as_setting_showhighclouds");
            Toggle(settings.ShowHorizonClouds,"as_setting_showhorizonclouds");
            GUILayout.Label(T("as_ui_rain_weather_and_ground_fog_remain_active"),small);
            GUILayout.Label(T("as_ui_the_night_sky"),section);
            Toggle(settings.Stars,"as_setting_stars");
            Toggle(settings.Planets,"as_setting_planets");
            GUILayout.Label(T("as_ui_mercury_venus_mars_jupiter_and_saturn_moving_points_of_light_without_twinkling_their"),small);
            Toggle(settings.ConstellationLines,"as_setting_constellationlines");
            Toggle(settings.GuideAnchorsOnly,"as_setting_guideanchorsonly");
            Toggle(settings.SummerTriangle,"as_setting_summertriangle");
            Toggle(settings.GuideHighlight,"as_setting_guidehighlight");
            Slider(settings.GuideIdleOpacity,"as_setting_guideidleopacity",0,1,.05f,true);
            Toggle(settings.GuideNames,"as_setting_guidenames");
            Toggle(settings.Identify,"as_setting_identify");
            GUILayout.Label(T("as_ui_big_dipper_cassiopeia_orion_cygnus_ursa_minor_draco_cepheus_lyra_aquila_taurus_gemini"),small);
            Toggle(settings.Meteors,"as_setting_meteors");
            Toggle(settings.MeteorShowers,"as_setting_meteorshowers");
            GUILayout.Label(T("as_ui_sun_moon_and_atmosphere"),section);
            Toggle(settings.CoherentCycle,"as_setting_coherentcycle");
            Toggle(settings.DaySky,"as_setting_daysky");
            GUILayout.Label(T("as_ui_blood_moon_nighttime_raids"),section);
            Toggle(settings.LocalBloodEnabled,"as_setting_localbloodenabled");
            GUILayout.Label(T("as_ui_disabling_fades_out_the_raid_moon_copper_tint_darkening_and_notice_locally_raids_and"),small);
            Toggle(settings.CopperAtmosphere, "as_setting_copperatmosphere");
            // Only a server sees the storm-sea toggle, while the help label under it is shown to
            // everyone.
            if (api.IsServer) Toggle(settings.StormSea, "as_setting_storm_sea");
            GUILayout.Label(T("as_ui_storm_sea_server"), small);
            Toggle(settings.Notice,"as_setting_notice");
            Toggle(settings.NordicNotice,"as_setting_nordicnotice");
            GUILayout.Label(T("as_ui_enable_the_notice_to_display_hati_a_daytime_raid_does_not_trigger_a_blood_moon_or_for"),small);
            GUILayout.Label(T("as_ui_stars_fade_at_dawn_and_return_at_dusk"),small);
        }
        private void Observe(SkyState state)
        {
            GUILayout.Label(T("as_ui_observing_conditions"),section);
            // Visibility at or below 0 reads as day, at or above 0.99 as night, and anything
            // between as twilight.
            float visibility=api.StarVisibility(settings.TwilightLength.Value);
            GUILayout.Label(visibility<=0 ? T("as_ui_day_stars_hidden") : visibility>=.99f ? T("as_ui_night_star_field") : T("as_ui_twilight_dawn_transition"));
            GUILayout.Label(T("as_ui_calculated_positions_weather_and_obstructions_may_hide_these_objects"),small);
            // The sections below divide worldSeconds by dayLength, so they are skipped when there
            // is no state, when the day length is not positive, or when the day count is above
            // 365250.
            if(state==null || state.dayLength<=0 || state.worldSeconds / state.dayLength>365250)return;
            GUILayout.Label(T("as_ui_blood_moon_status"),section);
            // Checked in order: local effects off, no server sync, daytime, blood moon active, no
            // raid reported, and finally a raid reported without a blood moon.
            GUILayout.Label(!settings.LocalBloodEnabled.Value?T("as_ui_effects_disabled_for_this_player"):
                !synchronized?T("as_ui_server_signal_unavailable_effect_disabled"):
                !state.night?T("as_ui_daytime_no_trigger_even_during_a_raid"):state.blood?
                T("as_ui_nighttime_signal_active_blood_moon_transition"):string.IsNullOrEmpty(state.eventName)?
                T("as_ui_nighttime_no_raid_reported_by_the_server"):
                T("as_ui_raid_reported_blood_moon_inactive_check_server_settings_exclusions"),small);
            if(!string.IsNullOrEmpty(state.eventName))
                GUILayout.Label(T("as_ui_server_event")+state.eventName,small);
            string localEvent;
            // The local raid name is shown only when it exists and differs from the server's event
            // name.
            if(api.TryRaid(out localEvent) && !string.IsNullOrEmpty(localEvent) &&
                localEvent!=state.eventName)
                GUILayout.Label(T("as_ui_local_event")+localEvent+T("as_ui_differs_from_the_server_signal"),
                    small);
            double visiblePhase=state.Phase;
            GUILayout.Label(T("as_ui_illuminated_lunar_fraction")+
                (100*SkyMath.Illumination(visiblePhase)).ToString("F0")+" %",
                small);
            // Eclipse details are shown only when eclipses are enabled and the API can supply a
            // day fraction.
            if(settings.Eclipses.Value)
            {
                double celestialTime;
                if(api.TryDayFraction(out celestialTime))
                {
                    bool blood=SkyMath.LocalBloodMoon(state.blood,state.night,settings.LocalBloodEnabled.Value);
                    // The frame is built with blood 1 when a local blood moon is on, so the label
                    // can explain that eclipses are suspended.
                    var frame=settings.CelestialFrame(state,celestialTime,blood?1:0,true);
                    GUILayout.Label(T("as_ui_eclipses"),section);
                    GUILayout.Label(blood?T("as_ui_raid_priority_eclipses_suspended"):
                        !settings.CoherentCycle.Value || !settings.Moon.Value?
                        T("as_ui_enable_coherent_cycle_and_moon"):frame.SolarCoverage>0?
                        T("as_ui_solar_coverage")+(100*frame.SolarCoverage).ToString("F1")+" %":
                        frame.LunarCoverage>0?T("as_ui_lunar_coverage")+(100*frame.LunarCoverage).ToString("F1")+" %":
                        T("as_ui_no_eclipse_above_the_horizon_now"),small);
                    // A stored cycle count below 2 is shown as 6.
                    GUILayout.Label(T("as_ui_shared_nodal_period")+
                        (state.eclipseOrbitCycles>=2?state.eclipseOrbitCycles:6).ToString("0.#")+
                        T("as_ui_lunar_cycles_personal_sizes_affect_contacts"),small);
                    EclipseForecast(state,visiblePhase);
                }
            }
            GUILayout.Label(T("as_ui_guides_altitude_azimuth"),section);
            // World time measured in days; both the sidereal angle and the planet positions use
            // it.
            double time=state.worldSeconds/state.dayLength;
            double sidereal=Astronomy.SiderealAngle(time);
            Astronomy.Vector polaris=new Astronomy.Vector(Math.Cos(1.5579536124404825)*Math.Cos(0.6624033566265423),
                Math.Cos(1.5579536124404825)*Math.Sin(0.6624033566265423),Math.Sin(1.5579536124404825));
            Position(T("as_ui_polaris"),Astronomy.Horizontal(polaris,state.latitude,sidereal));
            string[] names=Translations.PlanetNames();
            // Names are indexed by body number 0 to 5, and body 2 gets no row.
            for(int body=0;body<6;body++)
                if(body!=2)
                    Position(names[body],Astronomy.Horizontal(Astronomy.Geocentric(body,time),state.latitude,sidereal));
            Position(T("as_ui_andromeda_m31"),Astronomy.Horizontal(CelestialDetail.Andromeda,state.latitude,sidereal));
            Position(T("as_ui_pleiades_m45"),Astronomy.Horizontal(CelestialDetail.Pleiades,state.latitude,sidereal));
            GUILayout.Label(T("as_ui_meteors_world_clock"),section);
            double rate=CelestialDetail.MeteorRate(state.rate,settings.MeteorDensity.Value);
            if(!settings.Stars.Value || !settings.Meteors.Value || rate<=0)
                GUILayout.Label(T("as_ui_meteors_disabled"),small);
            else if(!state.night)
                GUILayout.Label(T("as_ui_schedule_awaiting_night"),small);
            else
            {
                // Rounded up to whole seconds for display.
                double next=Astronomy.NextMeteor(state.worldSeconds,rate,state.seed);
                GUILayout.Label(T("as_ui_next_start")+Math.Ceiling(next)+T("as_ui_s_watch_an_unobstructed_sky"),small);
                if(settings.MeteorShowers.Value)
                {
                    // Shows either the time left in the current shower or the time until the next
                    // one, rounded up to whole seconds.
                    double remaining;bool active=CelestialDetail.Shower(state.worldSeconds,out remaining);
                    GUILayout.Label((active?T("as_ui_shower_active_remaining"):
                        T("as_ui_next_shower_in"))+Math.Ceiling(remaining)+T("as_ui_seconds"),
                        small);
                    GUILayout.Label(T("as_ui_showers_require_gpu_rendering_tracks_are_spread_across_the_sky_and_may_be_outside_you"),small);
                }
            }
            GUILayout.Space(8); GUILayout.Label(T(""),small);
            GUILayout.Label(T("as_ui_north_calibration_needs_verification_in_game"),small);
        }
        /// <summary>
        /// Finds the next solar (type 0, target phase 0) and lunar (type 1, target phase 0.5)
        /// alignments whose coverage is above zero. It starts from the next time the phase reaches
        /// the target and then steps one lunar cycle at a time.
        /// </summary>
        private void EclipseForecast(SkyState state,double phase)
        {
            double current=state.worldSeconds/state.dayLength;
            for(int type=0;type<2;type++)
            {
                double targetTime=type==0?0:.5;
                double target=current+SkyMath.Fraction(targetTime-phase)*state.cycle;
                // A target less than 0.001 days away counts as now, so the search starts one cycle
                // later to report a future window.
                if(target-current<.001)target+=state.cycle;
                bool found=false;
                // Checks at most 48 cycles, starting with the target itself at i = 0, and stops at
                // the first candidate with positive coverage.
                for(int i=0;i<48;i++)
                {
                    double candidate=target+i*state.cycle;
                    EclipseMath.Frame frame=EclipseMath.Evaluate(candidate,
                        type==0?.5:0,targetTime,state.cycle,0,state.eclipseOrbitCycles,
                        settings.EclipseScale.Value,1,1,15,0,true);
                    double coverage=type==0?frame.SolarCoverage:frame.LunarCoverage;
                    if(coverage<=0)continue;
                    GUILayout.Label((type==0?T("as_ui_next_solar_window"):T("as_ui_next_lunar_window"))+
                        (candidate-current).ToString("F1")+T("as_ui_world_days"),small);
                    found=true;
                    break;
                }
                if(!found)
                    GUILayout.Label(type==0?T("as_ui_no_solar_window_in_the_next_48_cycles"):
                        T("as_ui_no_lunar_window_in_the_next_48_cycles"),small);
            }
            GUILayout.Label(T("as_ui_approximate_alignment_centre_windows_visibility_depends_on_horizon_weather_and_your_s"),small);
        }
        /// <summary>
        /// Altitude is asin(y/length) in degrees. Azimuth is atan2(x,z) in degrees plus NorthYaw,
        /// passed through SkyMath.Fraction and scaled back by 360. Example: v=(0,1,0) gives
        /// altitude 90, and v=(1,0,0) with yaw 0 gives altitude 0 and azimuth 90.
        /// </summary>
        private void Position(string name,Astronomy.Vector v)
        {
            double alt=Math.Asin(v.y/v.Length)/(Math.PI/180),
                az=SkyMath.Fraction((Math.Atan2(v.x,v.z)/(Math.PI/180)+settings.NorthYaw.Value)/360)*360;
            GUILayout.BeginHorizontal();
            GUILayout.Label(name,GUILayout.Width(110));
            GUILayout.FlexibleSpace();
            GUILayout.Label(alt.ToString("F0")+"° / "+az.ToString("F0")+"°"+
                (alt<0?T("as_ui_below_horizon"):""));
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// The timer resets at once. When a repeat control was captured, the hot control is
        /// released at the next ReleasePendingRepeat rather than in the middle of the current
        /// event.
        /// </summary>
        private void CancelRepeat()
        {
            repeat.Reset();
            if(repeatControl!=0)releaseRepeat=true;
        }
        /// <summary>
        /// Frees the hot control only if it still belongs to the repeating button, so capture held
        /// by another control is left alone.
        /// </summary>
        public void ReleasePendingRepeat()
        {
            if(!releaseRepeat)return;
            if(GUIUtility.hotControl==repeatControl)GUIUtility.hotControl=0;
            repeatControl=0;
            releaseRepeat=false;
        }
        // A button's first event is the original click, not an automatic repeat.
        private bool HoldButton(string label,string key,float width)
        {
            GUIContent content=new GUIContent(label);
            // The rect is reserved through layout so GUI.Button and the hover test use the same
            // area.
            Rect r=GUILayoutUtility.GetRect(content,button,GUILayout.Width(width));
            Event current=Event.current;
            EventType eventType=current.type;
            int eventButton=current.button;
            // Read before GUI.Button runs, so a new press can be told apart by a hot control that
            // changed during this call.
            int previousControl=GUIUtility.hotControl;
            bool under=r.Contains(current.mousePosition);
            bool pressed=GUI.Button(r,content,button);
            // A new left press on this enabled button starts the repeat and counts as one step at
            // once.
            if(eventType==EventType.MouseDown && eventButton==0 && under &&
                GUI.enabled && GUIUtility.hotControl!=0 &&
                GUIUtility.hotControl!=previousControl)
            {
                repeatControl=GUIUtility.hotControl;
                repeat.Begin(key,Time.unscaledTime);
                return true;
            }
            if(repeat.Key==key)
            {
                // The repeat ends on mouse-up, or on a repaint once the button is released or the
                // hot control has moved elsewhere. The mouse-up that ends a hold returns false, so
                // the first click is never counted twice.
                bool abandoned=eventType==EventType.MouseUp ||
                    (eventType==EventType.Repaint &&
                        (!Input.GetMouseButton(0) || GUIUtility.hotControl!=repeatControl));
                if(abandoned)
                {
                    if(GUIUtility.hotControl==repeatControl)GUIUtility.hotControl=0;
                    repeat.Reset();
                    repeatControl=0;
                    return false;
                }
                // Steps repeat only on Repaint events, paced by ButtonRepeat.Tick against unscaled
                // time so a paused game does not stop them.
                return eventType==EventType.Repaint &&
                    repeat.Tick(key,Time.unscaledTime,Input.GetMouseButton(0),under);
            }
            // Buttons that are not repeating report GUI.Button's normal click result.
            return pressed;
        }
        /// <summary>
        /// The hold keys key+"/minus" and key+"/plus" identify each button to ButtonRepeat. Values
        /// are rounded to two decimals and clamped. Example: 1.0 minus 0.2 with a low of 0.5 gives
        /// 0.8.
        /// </summary>
        private void Step(ConfigEntry<float> entry,string key,float step,float low,float high)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key),GUILayout.Width(320));
            if(HoldButton("−",key+"/minus",38))
                entry.Value=Mathf.Max(low,(float)Math.Round(entry.Value-step,2));
            GUILayout.Label(entry.Value.ToString("0.##"),small,GUILayout.Width(48));
            if(HoldButton("+",key+"/plus",38))
                entry.Value=Mathf.Min(high,(float)Math.Round(entry.Value+step,2));
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Returns the original value untouched when nothing moved, so a value that sits off the
        /// step grid is not re-snapped on every event.
        /// </summary>
        private float Slider(string key,float value,float low,float high,float step,
            bool percentage=false)
        {
            float original=value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key),GUILayout.Width(430));
            GUILayout.Label(percentage ? (value*100).ToString("0")+" / "+(high*100).ToString("0")+" %" :
                value.ToString("0.##")+" / "+high.ToString("0.##"),small,GUILayout.Width(90));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if(HoldButton("−",key+"/minus",38))value-=step;
            value=GUILayout.HorizontalSlider(value,low,high);
            if(HoldButton("+",key+"/plus",38))value+=step;
            GUILayout.EndHorizontal();
            // Moved values snap to multiples of step counted from zero and are then clamped.
            // Example: step 0.05 and a drag to 0.537 give round(10.74) = 11, which is 0.55.
            return Mathf.Abs(value-original)<.000001f?original:
                Mathf.Clamp((float)Math.Round(value/step)*step,low,high);
        }
        private void Slider(ConfigEntry<float> entry,string key,float low,float high,float step,
            bool percentage=false)
        {
            float v=Slider(key,entry.Value,low,high,step,percentage);
            // The entry is written only when the value changed by more than 0.0001, so ordinary
            // repaints do not rewrite the config.
            if(Mathf.Abs(v-entry.Value)>.0001f)entry.Value=v;
        }
        /// <summary>
        /// Two favorite slots. Load is disabled for empty slots, and the notice key records whether
        /// loading succeeded or was refused with the current settings kept.
        /// </summary>
        private void Favorites()
        {
            GUILayout.Label(T("as_ui_my_favorites"),section);
            for(int i=0;i<2;i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Translations.Format("as_ui_favorite_number",i+1),GUILayout.Width(110));
                bool enabled=GUI.enabled;
                GUI.enabled=enabled && settings.HasFavorite(i);
                // LoadFavorite returns false when the stored favorite could not be read, and the
                // notice then says the current settings were preserved.
                if(GUILayout.Button(T("as_ui_load")))
                    favoriteNotice=settings.LoadFavorite(i) ? "as_ui_favorite_loaded" :
                        "as_ui_unreadable_favorite_settings_preserved";
                GUI.enabled=enabled;
                // The same button saves into an empty slot or overwrites a full one; the slot
                // number is remembered for the notice.
                if(GUILayout.Button(settings.HasFavorite(i)?T("as_ui_overwrite"):T("as_ui_save")))
                {
                    settings.SaveFavorite(i);
                    favoriteNotice="as_ui_favorite_saved";
                    favoriteSlot=i+1;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(T("as_ui_stores_sky_appearance_and_toggles_graphics_quality_interface_and_server_settings_stay"),small);
            GUILayout.Label(favoriteNotice.Length==0?"":
                Translations.Format(favoriteNotice,favoriteSlot),small);
        }
        private void Details()
        {
            GUILayout.Label(T("as_ui_visual_presets"),section);
            GUILayout.BeginHorizontal();
            foreach(string preset in new[] {"Realistic","Immersive","Astral Panorama"})
                if(GUILayout.Button(Translations.Value("preset",preset),
                    settings.VisualPreset.Value==preset?selected:button))
                    settings.ApplyVisualPreset(preset);
            GUILayout.EndHorizontal();
            GUILayout.Label(T("as_ui_hold_to_repeat_steps_sliders_allow_direct_adjustment"),small);
            GUILayout.Label(T("as_ui_applies_a_set_of_values_that_you_can_customize_graphics_quality_and_interface_prefere"),small);
            Favorites();
            GUILayout.Label(T("as_ui_graphics_quality_apply_in_game"),section);
            // Choosing a quality only changes the selection; the reload happens through the apply
            // button further down.
            foreach(string quality in SolarLunar.Qualities)
                if(GUILayout.Button((settings.Quality.Value==quality?"●  ":"○  ")+
                    Translations.Value("quality",quality)+" · "+SolarLunar.StarSegments(quality)+
                    T("as_ui_segments_halo")+SolarLunar.Refresh(quality)+" Hz",
                    settings.Quality.Value==quality?selected:button))
                    settings.Quality.Value=quality;
            // While a load is in progress it shows the loading text, and an empty ActiveQuality
            // shows an ellipsis.
            GUILayout.Label(T("as_ui_active_level")+
                (settings.QualityLoading ? T("as_ui_loading") :
                    settings.ActiveQuality.Length == 0?"…":
                    Translations.Value("quality",settings.ActiveQuality))+
                T("as_ui_selected")+
                Translations.Value("quality",settings.Quality.Value),small);
            GUILayout.Label(T("as_ui_sky_at_game_resolution_milky_way_mesh")+
                SolarLunar.GalaxyColumns(settings.Quality.Value)+" × "+
                SolarLunar.GalaxyRows(settings.Quality.Value)+T("as_ui_moon")+
                settings.EffectiveMoon+" px.",small);
            if(GUILayout.Button(T("as_ui_apply_quality_reload_sky"),button))settings.ApplyQuality();
            GUILayout.Label(T("as_ui_extreme_quality"),small);
            GUILayout.Label(T("as_ui_applying_may_cause_a_short_pause_high_and_ultra_share_the_2048_px_moon_ultra_refines"),small);
            GUILayout.Label(T("as_ui_sun_and_atmosphere"),section);
            Toggle(settings.Eclipses,"as_setting_eclipses");
            // With eclipses on, a single eclipse scale replaces the separate sun and moon size
            // controls.
            if(settings.Eclipses.Value)
            {
                Toggle(settings.EclipseNotice,"as_setting_eclipsenotice");
                Slider(settings.EclipseScale,"as_setting_eclipsescale",1,15,.1f);
                GUILayout.Label(T("as_ui_similar_apparent_diameters_lunar_variation_5_5_your_classic_sizes_are_preserved_requi"),small);
                GUILayout.Label(T("as_ui_larger_discs_extend_occultations_simplified_orbit_not_an_earth_eclipse_calendar"),small);
            }
            else
            {
                Slider(settings.SunSize,"as_setting_sunsize",1,15,.1f);
                // The link state and effective moon size are captured before the toggle runs. If
                // this event unlinks the moon, the size it had while linked becomes its own
                // diameter, so the disc does not jump.
                bool linked=settings.LinkMoonToSun.Value;
                float moonSize=settings.EffectiveMoonDiameter;
                Toggle(settings.LinkMoonToSun,"as_setting_linkmoontosun");
                if(linked && !settings.LinkMoonToSun.Value)settings.MoonDiameter.Value=moonSize;
                // Compares against the effective diameter and writes through SetMoonDiameter only
                // when the change is more than 0.001.
                float newSize=Slider("as_ui_moon_diameter",settings.EffectiveMoonDiameter,1,15,.1f);
                if(Mathf.Abs(newSize-settings.EffectiveMoonDiameter)>.001f)
                    settings.SetMoonDiameter(newSize);
                GUILayout.Label(T("as_ui_linked_adjusting_the_moon_sets_its_ratio_to_the_sun_default_10_capped_at_15"),small);
            }
            Slider(settings.LocalBloodSize,"as_setting_localbloodsize",1,40,.5f);
            GUILayout.Label(T("as_ui_all_three_discs_share_a_size_reference_15_is_not_multiplied_by_normal_moon_size"),small);
            Slider(settings.SunHalo,"as_setting_sunhalo",2,15,.1f);
            Slider(settings.DayBrightness,"as_setting_daybrightness",.1f,3,.05f);
            Slider(settings.DaySaturation,"as_setting_daysaturation",0,3,.05f);
            GUILayout.Label(T("as_ui_1_neutral_both_controls_require_enhanced_daytime_sky_saturation_adjusts_the_sky_tint"),small);
            Slider(settings.DayRichness,"as_setting_dayrichness",0,1,.05f);
            Slider(settings.TwilightWarmth,"as_setting_twilightwarmth",0,3,.05f);
            Slider(settings.CopperStrength,"as_setting_copperstrength",0,1,.05f,true);
            Slider(settings.BloodDarkening,"as_setting_blooddarkening",0,1,.05f,true);
            GUILayout.Label(T("as_ui_0_normal_lighting_100_strongest_dimming_with_readability_limits_copper_tint_preserves"),small);
            if(GUILayout.Button(T("as_ui_apply_coherent_copper_atmosphere")))
                settings.ApplyBloodReadability();
            GUILayout.Label(T("as_ui_only_sets_copper_atmosphere_on_strength_65_darkening_20_keeps_moon_size_palettes_and"),small);
            GUILayout.Label(T("as_ui_raid_timing_is_shared_its_appearance_is_personal_and_saved_in_this_profile_full_moon"),small);
            GUILayout.Label(T("as_ui_brightness_and_apparent_size"),section);
            Step(settings.SkyGain,"as_setting_skygain",.2f,.5f,8);
            Step(settings.StarSize,"as_setting_starsize",.1f,.8f,3);
            Step(settings.PlanetGain,"as_setting_planetgain",.2f,.5f,6);
            Slider(settings.PlanetColorStrength,"as_setting_planetcolorstrength",0,2,.05f);
            GUILayout.Label(T("as_ui_0_white_1_natural_inspired_2_enhanced_copper_mars_ivory_venus_pale_golden_saturn"),small);
            Step(settings.PlanetSize,"as_setting_planetsize",.1f,1,4);
            Step(settings.GuideGain,"as_setting_guidegain",.1f,.2f,3);
            Step(settings.MoonGain,"as_setting_moongain",.1f,.5f,2);
            GUILayout.Label(T("as_ui_deep_sky"),section);
            GUILayout.Label(T("as_ui_milky_way_palette"),section);
            string[] palettes={"Neutral","Boreal Blue","Copper","Amethyst","Emerald"};
            for(int i=0;i<palettes.Length;i++)
                if(GUILayout.Button(Translations.Value("palette",palettes[i]),
                    settings.MilkyWayPalette.Value==palettes[i]?selected:button))
                    settings.MilkyWayPalette.Value=palettes[i];
            GUILayout.Label(T("as_ui_artistic_galactic_glow_palettes_applied_live_in_gpu_mode_star_colours_stay_independen"),small);
            Slider(settings.GalacticGlow,"as_setting_galacticglow",0,3,.05f);
            GUILayout.Label(T("as_ui_brightness_band_intensity_0_hidden_except_legacy_boost_width_extent_across_the_sky_wi"),small);
            Slider(settings.GalaxyWidth,"as_setting_galaxywidth",.5f,5,.05f);
            Slider(settings.GalaxyContrast,"as_setting_galaxycontrast",.3f,3,.05f);
            Slider(settings.GalaxySaturation,"as_setting_galaxysaturation",0,3,.05f,true);
            GUILayout.Label(T("as_ui_0_grayscale_1_original_palette_3_stronger_colours_also_affects_radiance_and_particles"),small);
            Slider(settings.GalaxyRadiance,"as_setting_galaxyradiance",0,3,.05f,true);
            Slider(settings.GalaxyDensity,"as_setting_galaxydensity",0,2,.05f);
            Toggle(settings.GalaxyParticles,"as_setting_galaxyparticles");
            if(settings.GalaxyParticles.Value)
                Slider(settings.GalaxyParticleStrength,"as_setting_galaxyparticlestrength",0,5,.05f);
            GUILayout.Label(T("as_ui_extra_stars_and_particles_are_artistic_gpu_options_stored_in_favorites_zero_galactic"),small);
            // The legacy boost button appears only while the boost is above zero and sets it to 0.
            if(settings.MilkyWay.Value>0 && GUILayout.Button(T("as_ui_disable_legacy_galactic_boost")))
                settings.MilkyWay.Value=0;
            Toggle(settings.DeepSky,"as_setting_deepsky");
            Slider(settings.DeepSkyGain,"as_setting_deepskygain",.2f,5,.1f);
            GUILayout.Label(T("as_ui_only_changes_the_diffuse_glow_of_andromeda_m31_and_the_pleiades_m45_observe_at_night"),small);
            GUILayout.Label(T("as_ui_artistic_reconstructions_at_astronomical_directions_a_galaxy_and_a_cluster_without_in"),small);
            GUILayout.Label(T("as_ui_night_rhythm"),section);
            Step(settings.TwilightLength,"as_setting_twilightlength",.1f,1,2.5f);
            // Step 1 between 1 and 12, so meteor density moves in whole units.
            Step(settings.MeteorDensity,"as_setting_meteordensity",1,1,12);
            Step(settings.MeteorGain,"as_setting_meteorgain",.25f,.5f,4);
            GUILayout.Label(T("as_ui_default_6_meteors_minute_at_the_standard_server_rate_40_s_showers_every_120_s_of_worl"),small);
            GUILayout.Label(T("as_ui_gpu_live_controls_cpu_fallback_restart_for_star_size_milky_way_and_trail_brightness_p"),small);
        }
        private void Interface()
        {
            GUILayout.Label(T("as_ui_observatory_palette"),section);
            // Changing the theme makes BuildSkin rebuild the skin in the next Draw.
            string[] themes={"Boreal Night","Nordic Bronze","Blood Moon"};
            for(int i=0;i<themes.Length;i++)
                if(GUILayout.Button((settings.Theme.Value==themes[i]?"●  ":"○  ")+
                    Translations.Value("theme",themes[i]),
                    settings.Theme.Value==themes[i]?selected:button))settings.Theme.Value=themes[i];
            GUILayout.Label(T("as_ui_interface_size"),section);
            GUILayout.BeginHorizontal();
            // The scale is rounded to tenths and kept between 0.5 and 1.4. Example: 1.0 minus 0.1
            // gives 0.9, and Draw's screenScale follows it in the same frame.
            if(HoldButton("−","UI scale/minus",48))
                settings.UiScale.Value=Mathf.Max(.5f,Mathf.Round((settings.UiScale.Value-.1f)*10)/10);
            GUILayout.Label(Mathf.RoundToInt(settings.UiScale.Value*100)+" %",selected);
            if(HoldButton("+","UI scale/plus",48))
                settings.UiScale.Value=Mathf.Min(1.4f,Mathf.Round((settings.UiScale.Value+.1f)*10)/10);
            GUILayout.EndHorizontal();
            if(GUILayout.Button(T("as_ui_center_window")))
            {
                // Any drag is stopped first so that its save cannot later overwrite the centred
                // position.
                StopDragging();
                windowPosition=new Vector2(.5f,.5f);
                SavePosition();
            }
            GUILayout.Label(T("as_ui_support_contributions"),section);
            GUILayout.Label(T("as_ui_discord_ellavex_installation_bugs_improvement_suggestions_and_help_from_external_co"),small);
            // Copies a fixed contact line to the system clipboard.
            if(GUILayout.Button(T("as_ui_copy_discord_contact")))
                GUIUtility.systemCopyBuffer=
                    "skywatcher — https://discord.com/users/100000000000000001";
        }
        /// <summary>
        /// Also called by BuildSkin before each rebuild. It ends interactions and then destroys the
        /// skin clone and every texture made by Solid.
        /// </summary>
        public void Dispose()
        {
            StopInteractions();
            // Setting the field to null guarantees the next BuildSkin builds a fresh skin.
            if(skin)UnityEngine.Object.Destroy(skin);skin=null;
            foreach(Texture2D t in textures)if(t)UnityEngine.Object.Destroy(t);
            textures.Clear();
        }
        /// <summary>
        /// Index 0 and 1 map to the first two entries; any other index maps to the third.
        /// </summary>
        private ConfigEntry<string> AuroraColorEntry(int index)
        {
            return index==0?settings.AuroraColor1:index==1?settings.AuroraColor2:
                settings.AuroraColor3;
        }
        /// <summary>
        /// The picker stays valid only while the preset, the colour count and its slot's stored
        /// colour still match what AuroraColorPicker.Matches recorded.
        /// </summary>
        private bool AuroraPickerContextValid()
        {
            return auroraPicker.Matches(settings.AuroraPreset.Value,
                settings.AuroraColorCount.Value,AuroraColorEntry(auroraPicker.Slot).Value);
        }
        private void OpenAuroraPicker(int index)
        {
            // Nothing happens when the picker refuses to open.
            if(!auroraPicker.Open(index,settings.AuroraPreset.Value,
                settings.AuroraColorCount.Value,AuroraColorEntry(index).Value))
                return;
            CancelRepeat();
            // The colour list's scroll position is saved for the return trip, and the picker
            // starts scrolled to the top.
            pickerReturnScroll=scroll;
            scroll=Vector2.zero;
            pickerHexDraft=auroraPicker.Hex;
            // Clearing keyboard focus stops a text field that was being edited from keeping its
            // old buffer over the new hex.
            GUI.FocusControl(null);
        }
        private void CancelAuroraPicker(bool returnToColors)
        {
            // Scroll is restored only when asked for and only if the picker was open, so
            // cancelling a closed picker leaves the scroll alone.
            if(returnToColors && auroraPicker.IsOpen)scroll=pickerReturnScroll;
            auroraPicker.Cancel();
        }
        /// <summary>
        /// Closes the picker (restoring scroll) and ends any drag with a position save; Draw's
        /// close path and Dispose both use it.
        /// </summary>
        public void StopInteractions()
        {
            CancelAuroraPicker(true);
            StopDragging();
        }
        /// <summary>
        /// Draws a white frame with the fill colour inset 2 units, then an invisible button over
        /// the whole rect. Previews pass clickable false and never report clicks.
        /// </summary>
        private bool ColourSwatch(Rect rect,Color fill,bool clickable=true)
        {
            Color previous=GUI.color;
            GUI.color=Color.white;
            GUI.DrawTexture(rect,paletteWhite);
            GUI.color=fill;
            GUI.DrawTexture(new Rect(rect.x+2,rect.y+2,rect.width-4,rect.height-4),paletteWhite);
            GUI.color=previous;
            return clickable && GUI.Button(rect,GUIContent.none,GUIStyle.none);
        }
        private void AuroraPicker()
        {
            GUILayout.Label(Translations.Format("as_ui_aurora_picker_title",auroraPicker.Slot+1),
                section);
            GUILayout.Label(T("as_ui_aurora_picker_help"),small);
            // A 4x8 grid of preset colours. AuroraColorPicker.Sample supplies HSV values and Rgb
            // converts them for display; a click adopts that HSV.
            for(int row=0;row<4;row++)
            {
                GUILayout.BeginHorizontal();
                for(int column=0;column<8;column++)
                {
                    double hue,saturation,value;
                    AuroraColorPicker.Sample(row,column,out hue,out saturation,out value);
                    double red,green,blue;
                    AuroraColorPicker.Rgb(hue,saturation,value,out red,out green,out blue);
                    Rect cell=GUILayoutUtility.GetRect(26,28,GUILayout.ExpandWidth(true));
                    if(ColourSwatch(cell,new Color((float)red,(float)green,(float)blue)))
                    {
                        auroraPicker.SetHsv(hue,saturation,value);
                        pickerHexDraft=auroraPicker.Hex;
                        GUI.FocusControl(null);
                    }
                }
                GUILayout.EndHorizontal();
            }
            PickerSlider("as_ui_aurora_picker_hue",0);
            PickerSlider("as_ui_aurora_picker_saturation",1);
            PickerSlider("as_ui_aurora_picker_value",2);
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("as_ui_aurora_picker_original"),small);
            ColourSwatch(GUILayoutUtility.GetRect(32,28,GUILayout.Width(32)),
                Hex(auroraPicker.Original),false);
            GUILayout.Label(T("as_ui_aurora_picker_selected"),small);
            ColourSwatch(GUILayoutUtility.GetRect(32,28,GUILayout.Width(32)),
                Hex(auroraPicker.Hex),false);
            GUILayout.EndHorizontal();
            // A typed change is passed on through SetHex at once. Invalid text simply leaves the
            // use button disabled.
            string draft=GUILayout.TextField(pickerHexDraft,7);
            if(draft!=pickerHexDraft)
            {
                pickerHexDraft=draft;
                auroraPicker.SetHex(draft);
            }
            GUILayout.BeginHorizontal();
            bool enabled=GUI.enabled;
            // Use is enabled only with a valid hex and a picker whose context still matches the
            // current settings.
            GUI.enabled=enabled && AuroraMemory.ValidHex(pickerHexDraft) && AuroraPickerContextValid();
            if(GUILayout.Button(Translations.Format("as_ui_aurora_picker_use",auroraPicker.Slot+1),button))
            {
                int selectedIndex=auroraPicker.Slot;
                // Apply receives settings.SetAuroraColor to store the colour. On success the
                // slot's draft takes the stored value and the colour list's scroll is restored.
                if(auroraPicker.Apply(settings.AuroraPreset.Value,
                    settings.AuroraColorCount.Value,AuroraColorEntry(selectedIndex).Value,
                    settings.SetAuroraColor))
                {
                    auroraDrafts[selectedIndex]=AuroraColorEntry(selectedIndex).Value;
                    scroll=pickerReturnScroll;
                }
            }
            GUI.enabled=enabled;
            if(GUILayout.Button(T("as_ui_aurora_picker_cancel"),button))CancelAuroraPicker(true);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// Component 0 is hue, shown in degrees out of 360; 1 and 2 are saturation and value, shown
        /// as percentages. All three use a 0 to 1 slider.
        /// </summary>
        private void PickerSlider(string key,int component)
        {
            double original=component==0?auroraPicker.Hue:
                component==1?auroraPicker.Saturation:auroraPicker.Value;
            GUILayout.BeginHorizontal();
            GUILayout.Label(T(key),small);
            GUILayout.Label((original*(component==0?360:100)).ToString("0")+
                (component==0?"°":"%"),small,GUILayout.Width(54));
            GUILayout.EndHorizontal();
            float value=GUILayout.HorizontalSlider((float)original,0,1);
            // The picker is updated only when the slider really moved, so the float round-trip of
            // the double value does not rewrite the picker on every event.
            if(Math.Abs(value-original)>1e-6)
            {
                auroraPicker.SetHsv(component==0?value:auroraPicker.Hue,
                    component==1?value:auroraPicker.Saturation,
                    component==2?value:auroraPicker.Value);
                pickerHexDraft=auroraPicker.Hex;
            }
        }
    }
}
