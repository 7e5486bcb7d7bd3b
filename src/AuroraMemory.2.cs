/*
 * Reads and writes per-design aurora settings in a semicolon-separated text form. Designs fixes
 * both the set of valid keys and the order in which Serialize writes them. TryParse accepts three
 * record versions with 4, 11 or 12 fields each, and Value's constructor supplies the fields that
 * older versions leave out. Serialize always writes the 12-field version.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AstralSkies {
internal static class AuroraMemory {
 /// <summary>
 /// The four entries set the expected record count in TryParse and the output order of Serialize.
 /// </summary>
 internal static readonly string[] Designs={"Vanilla","Custom","Curtains","Arcs"};
 internal struct Value {
  internal bool enabled;
  internal float intensity,hue,saturation,width,height,density,brightness;
  internal int colors;
  internal string color1,color2,color3;
  internal Value(bool enabled,float intensity,float hue,float saturation){
   this.enabled=enabled;this.intensity=intensity;this.hue=hue;this.saturation=saturation;
   // These neutral values stay in place for AP1 records, and brightness also stays at 1 for AP2
   // records.
   width=height=density=brightness=1f;colors=0;
   color1="#32FF80";color2="#36CBDD";color3="#BA70FF";
  }
 }
 /// <summary>
 /// Needs exactly '#' plus six hex digits in either case, so "#32ff80" passes while "32FF80" and
 /// "#32FF8" fail.
 /// </summary>
 internal static bool ValidHex(string text){
  if(text==null||text.Length!=7||text[0]!='#')return false;
  for(int i=1;i<7;i++)if(!Uri.IsHexDigit(text[i]))return false;
  return true;
 }
 internal static bool Supported(string design){return Array.IndexOf(Designs,design)>=0;}
 internal static Dictionary<string,Value> Defaults(){
  var result=new Dictionary<string,Value>(StringComparer.Ordinal);
  foreach(string design in Designs)result.Add(design,new Value(true,1f,0f,1f));
  return result;
 }
 /// <summary>
 /// Uses invariant culture, so '.' is the decimal separator. NaN, infinity and values outside the
 /// inclusive [min,max] range fail.
 /// </summary>
 static bool Number(string text,float min,float max,out float value){
  return float.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)&&!float.IsNaN(value)&&!float.IsInfinity(value)&&value>=min&&value<=max;
 }
 internal static bool TryParse(string text,out Dictionary<string,Value> result){
  result=null;
  if(string.IsNullOrEmpty(text)||text.Length>2048)return false;
  string[] parts=text.Split(';');
  // There must be one header plus one record per design, so
  // "AP2;Vanilla:...;Custom:...;Curtains:...;Arcs:..." gives five parts.
  if(parts.Length!=Designs.Length+1||parts[0]!="AP1"&&parts[0]!="AP2"&&parts[0]!="AP3")return false;
  bool extended=parts[0]!="AP1",withBrightness=parts[0]=="AP3";
  int fieldCount=withBrightness?12:extended?11:4;
  var parsed=new Dictionary<string,Value>(StringComparer.Ordinal);
  for(int i=1;i<parts.Length;i++){
   string[] pair=parts[i].Split(':');
   // The duplicate check together with the exact part count means each design appears exactly
   // once, in any order.
   if(pair.Length!=2||!Supported(pair[0])||parsed.ContainsKey(pair[0]))return false;
   string[] fields=pair[1].Split(',');
   bool enabled;float intensity,hue,saturation;
   // Accepted ranges are intensity 0..3, hue -180..180 and saturation 0..2. Any bad field rejects
   // the whole string.
   if(fields.Length!=fieldCount||!bool.TryParse(fields[0],out enabled)||!Number(fields[1],0f,3f,out intensity)||!Number(fields[2],-180f,180f,out hue)||!Number(fields[3],0f,2f,out saturation))return false;
   Value value=new Value(enabled,intensity,hue,saturation);
   if(extended){
    // The out arguments write straight into value. A partial write does no harm, because any
    // failure discards the whole parse.
    if(!Number(fields[4],0.25f,3f,out value.width)||!Number(fields[5],0.25f,2f,out value.height)||!Number(fields[6],0f,3f,out value.density)
     ||!int.TryParse(fields[7],NumberStyles.Integer,CultureInfo.InvariantCulture,out value.colors)||value.colors<0||value.colors>3
     ||!ValidHex(fields[8])||!ValidHex(fields[9])||!ValidHex(fields[10]))return false;
    value.color1=fields[8];value.color2=fields[9];value.color3=fields[10];
   }
   if(withBrightness&&!Number(fields[11],0f,2f,out value.brightness))return false;
   parsed.Add(pair[0],value);
  }
  // result is assigned only on success and stays null on every failure path.
  result=parsed;
  return true;
 }
 /// <summary>
 /// The "R" format round-trips, so TryParse reads back the same float.
 /// </summary>
 static string Round(float v){return v.ToString("R",CultureInfo.InvariantCulture);}
 /// <summary>
 /// Throws KeyNotFoundException if values lacks any design. Colours are written unchanged, so the
 /// text parses back only if they pass ValidHex and every number lies in TryParse's ranges.
 /// </summary>
 internal static string Serialize(Dictionary<string,Value> values){
  var builder=new StringBuilder("AP3");
  foreach(string design in Designs){
   Value v=values[design];
   builder.Append(';').Append(design).Append(':').Append(v.enabled?"true":"false")
    .Append(',').Append(Round(v.intensity)).Append(',').Append(Round(v.hue)).Append(',').Append(Round(v.saturation))
    .Append(',').Append(Round(v.width)).Append(',').Append(Round(v.height)).Append(',').Append(Round(v.density))
    .Append(',').Append(v.colors.ToString(CultureInfo.InvariantCulture))
    .Append(',').Append(v.color1).Append(',').Append(v.color2).Append(',').Append(v.color3)
    .Append(',').Append(Round(v.brightness));
  }
  return builder.ToString();
 }
}
}
