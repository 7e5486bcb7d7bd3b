/*
 * Picks the object label, else the guide label when shown, else empty.
 */
namespace AstralSkies;
internal static class ObservationLabel{
 internal static string Choose(string objectLabel,string guideLabel,bool showGuide)=>!string.IsNullOrEmpty(objectLabel)?objectLabel:showGuide?guideLabel??"":"";
}
