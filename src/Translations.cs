/*
 * Looks up localized strings by key for the selected language, with English filling any gap.
 * TranslationStore loads each language once from a JSON file beside the assembly, or else from an
 * embedded resource. It then replaces any missing or unusable entry with the English one. Language
 * stays English until Refresh is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
namespace AstralSkies {
internal static class Translations {
 private static readonly TranslationStore Store=new TranslationStore(Path.Combine(Path.GetDirectoryName(typeof(Translations).Assembly.Location),"Translations","AstralSkies"),language=>typeof(Translations).Assembly.GetManifestResourceStream("AstralSkies.Translations."+language+".json"));
 internal static string Language{get;private set;}="English";
 internal static void Refresh(){Language=TranslationStore.LanguageName(GameLocalization.SelectedLanguage());}
 internal static string Get(string key){return Store.Get(Language,key);}
 internal static string Format(string key,params object[] args){return Store.Format(Language,key,args);}
 /// <summary>
 /// Builds keys such as "as_weather_light_rain" from ("weather", "Light Rain"); when Get returns
 /// the key itself, nothing was found and the identifier comes back unchanged.
 /// </summary>
 internal static string Value(string category,string identifier){var key="as_"+category+"_"+(identifier??"").ToLowerInvariant().Replace(' ','_');var value=Get(key);return value!=key?value:identifier;}
 /// <summary>
 /// Positions are fixed, and slot 2 is an empty string.
 /// </summary>
 internal static string[] PlanetNames(){return new string[]{Get("as_planet_mercury"),Get("as_planet_venus"),"",Get("as_planet_mars"),Get("as_planet_jupiter"),Get("as_planet_saturn")};}
}
internal sealed class TranslationStore {
 private readonly string directory;private readonly Func<string,Stream> embedded;
 private readonly Dictionary<string,Dictionary<string,string>> loaded=new Dictionary<string,Dictionary<string,string>>();
 internal TranslationStore(string path,Func<string,Stream> resources){directory=path;embedded=resources;}
 /// <summary>
 /// Null, empty or unrecognized names map to English.
 /// </summary>
 internal static string LanguageName(string raw){switch((raw??"").Trim().ToLowerInvariant()){case"fr":case"french":return "French";case"ru":case"russian":return "Russian";case"zh":case"zh-cn":case"chinese":case"chinese_simplified":case"chinese (simplified)":case"zh-hans":return "Chinese";default:return "English";}}
 /// <summary>
 /// A null stream yields an empty dictionary; the text is re-encoded as UTF-8 for the serializer,
 /// and any key outside the as_ pattern rejects the whole file.
 /// </summary>
 private static Dictionary<string,string> Read(Stream stream){if(stream==null)return new Dictionary<string,string>();using(stream)using(var reader=new StreamReader(stream,Encoding.UTF8,true)){var text=reader.ReadToEnd();using(var buffer=new MemoryStream(Encoding.UTF8.GetBytes(text))){var serializer=new DataContractJsonSerializer(typeof(Dictionary<string,string>),new DataContractJsonSerializerSettings{UseSimpleDictionaryFormat=true});var value=serializer.ReadObject(buffer) as Dictionary<string,string>;if(value==null)throw new FormatException("Expected a translation dictionary.");if(value.Keys.Any(k=>!Regex.IsMatch(k,"^as_[a-z0-9_]+$")))throw new FormatException("Translation keys must be stable as_ ASCII identifiers.");return value;}}}
 /// <summary>
 /// Collects placeholders and color, b and i tags, sorted ordinally, so order may change but the
 /// set may not; "{0} &lt;b&gt;x&lt;/b&gt;" gives "&lt;/b&gt;|&lt;b&gt;|{0}".
 /// </summary>
 private static string Signature(string value){return string.Join("|",Regex.Matches(value??"","\\{[0-9]+(?:[^{}]*)\\}|</?color(?:=[^>]*)?>|</?[bi]>").Cast<Match>().Select(m=>m.Value).OrderBy(v=>v,StringComparer.Ordinal));}
 /// <summary>
 /// A value must also format with 16 null arguments, which rejects indices above 15 and broken
 /// braces.
 /// </summary>
 private static bool Usable(string value,string reference){if(string.IsNullOrWhiteSpace(value) || Signature(value)!=Signature(reference))return false;try{string.Format(CultureInfo.InvariantCulture,value,new object[16]);return true;}catch(FormatException){return false;}}
 private Dictionary<string,string> Load(string language){language=LanguageName(language);Dictionary<string,string> values;if(loaded.TryGetValue(language,out values))return values;
  // Any read error leaves an empty dictionary, so every entry falls back to English.
  try{var path=Path.Combine(directory,language+".json");values=File.Exists(path)?Read(File.OpenRead(path)):Read(embedded(language));}catch{values=new Dictionary<string,string>();}
  // English is checked against its embedded resource, and other languages against the cached
  // English load.
  foreach(var item in language=="English"?Read(embedded("English")):Load("English")){string value;if(!values.TryGetValue(item.Key,out value)||!Usable(value,item.Value))values[item.Key]=item.Value;}
  loaded[language]=values;return values;
 }
 /// <summary>
 /// A missing key returns the key itself.
 /// </summary>
 internal string Get(string language,string key){string value;return Load(language).TryGetValue(key,out value)?value:key;}
 /// <summary>
 /// A translation that fails to format is retried with the English text.
 /// </summary>
 internal string Format(string language,string key,params object[] args){try{return string.Format(CultureInfo.InvariantCulture,Get(language,key),args);}catch(FormatException){return string.Format(CultureInfo.InvariantCulture,Get("English",key),args);}}
}}
