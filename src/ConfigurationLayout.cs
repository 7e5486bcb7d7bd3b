/*
 * Maps old "section/key" configuration paths to current ones and rewrites a legacy BepInEx config
 * file into the current layout. The static constructor fills one alias table from old to new
 * paths. Canonical and Definition resolve names through that table, and AddLegacyViews exposes
 * current values under old names. Migrate reads the file as raw lines and merges entries under
 * canonical names. It then backs the file up, swaps in the rewritten text with File.Replace and
 * reloads it. A marker key recording layout version 1 lets an already migrated file with no legacy
 * keys be left untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace AstralSkies;

internal static class ConfigurationLayout
{
    /// <summary>
    /// The marker is itself a canonical path, which Migrate writes with the value "1".
    /// </summary>
    internal const string Marker="19 - Compatibility/ConfigLayoutVersion";
    /// <summary>
    /// Keys are old paths and values are current paths, compared case-sensitively. Dictionary.Add
    /// throws on a repeated old path, which would fail type initialisation. Several old paths may
    /// share one target; PlanetColorStrength, for example, comes from both "10 - Visual detail" and
    /// "11 - Experience".
    /// </summary>
    private static readonly Dictionary<string,string> aliases=new(StringComparer.Ordinal);
    static ConfigurationLayout()
    {
        Group("1 - Client","01 - General","Enabled");
        Group("2 - Stars","03 - Stars","Enabled","Brightness","MoonWashout","Scintillation");
        Group("2 - Stars","02 - Performance","GpuRendering");
        Group("2 - Stars","09 - Observation","ConstellationGuide");
        Group("2 - Stars","11 - Astronomy","NorthCalibrationDegrees");
        Group("2 - Stars","19 - Compatibility","CubemapResolution","SkyUpdateHz");
        Group("3 - Moon","05 - Sun and Moon","Enabled","Brightness");
        // The old moon size multiplier moves to a differently named compatibility key, unlike
        // Group, which keeps the key name.
        Add("3 - Moon/SizeMultiplier","19 - Compatibility/LegacyMoonSizeMultiplier");
        Group("4 - Meteors","08 - Meteors","Enabled","PeriodicShowers");
        Group("5 - Blood moon","13 - Blood Moon","ShowBloodMoon","Darkening","RedStrength","ShowNotice","NordicNotice");
        Group("6 - Server","18 - Server","BloodMoonSizeMultiplier","SkyLatitude","BloodMoonEnabled",
            "BloodMoonStormSea","LunarCycleDays","PhaseOffsetDays","MeteorsPerMinute","TransitionSeconds",
            "SkySeed","ExcludedEventNames","EclipseOrbitCycles");
        Group("7 - Planets","04 - Planets","Enabled","Brightness");
        Group("8 - Panorama","10 - Horizon","HideYggdrasil","ShowHighClouds","ShowHorizonClouds","CloudLayersVersion");
        Group("8 - Panorama","19 - Compatibility","HideClouds");
        Group("9 - Interface","15 - Interface","Theme","Scale","WindowX","WindowY");
        Group("10 - Visual detail","03 - Stars","SkyGain","StarSize");
        Group("10 - Visual detail","04 - Planets","PlanetGain","PlanetSize");
        Group("10 - Visual detail","04 - Planets","PlanetColorStrength");
        Group("10 - Visual detail","07 - Galaxy","MilkyWayPalette");
        Group("10 - Visual detail","09 - Observation","GuideGain");
        Group("10 - Visual detail","07 - Galaxy","GalacticGlow","DeepSky","DeepSkyGain");
        Group("10 - Visual detail","08 - Meteors","MeteorDensity","MeteorGain");
        Group("10 - Visual detail","06 - Day Sky","TwilightLength");
        Group("10 - Visual detail","05 - Sun and Moon","MoonGain");
        Add("10 - Visual detail/MoonScale","19 - Compatibility/LegacyMoonScale");
        Group("2 - Stars","07 - Galaxy","MilkyWayStrength");
        Group("11 - Experience","02 - Performance","Quality");
        Group("11 - Experience","14 - Favorites","VisualPreset");
        Group("11 - Experience","09 - Observation","IdentifyAtReticle","GuideNames","GuideHighlight","SummerTriangle","GuideIdleOpacity","GuideAnchorsOnly");
        Group("11 - Experience","05 - Sun and Moon","CoherentSunMoon");
        Group("11 - Experience","06 - Day Sky","DaySky","DayRichness","TwilightWarmth");
        Group("11 - Experience","13 - Blood Moon","CopperAtmosphere","CopperStrength");
        Group("11 - Experience","04 - Planets","PlanetColorStrength");
        Group("12 - Discs","05 - Sun and Moon","SunDiameter","MoonDiameter","LinkMoonToSun","MoonSunRatio","SunHalo");
        Group("12 - Discs","13 - Blood Moon","BloodMoonDiameter");
        Group("13 - Day sky","06 - Day Sky","Brightness","Saturation");
        Group("15 - Eclipses","12 - Eclipses","Enabled","ShowNotice","SharedDiameter");
        Group("16 - Galaxy","07 - Galaxy","Width","Contrast","Saturation","Radiance","BackgroundStars","Particles","ParticleStrength");
        Group("18 - Diagnostics","16 - Diagnostics","Environment");
    }
    private static void Add(string old,string current)=>aliases.Add(old,current);
    private static void Group(string old,string current,params string[] keys)
    {foreach(var key in keys){Add(old+"/"+key,current+"/"+key);}}
    /// <summary>
    /// Paths without an alias pass through unchanged, so current names resolve to themselves.
    /// </summary>
    internal static string Canonical(string key)=>aliases.TryGetValue(key,out var c)?c:key;
    internal static ConfigDefinition Definition(string section,string key)
    {
        // Splits at the first '/'. For example, ("2 - Stars","Brightness") becomes section "03 -
        // Stars" with key "Brightness".
        string canonical=Canonical(section+"/"+key);int separator=canonical.IndexOf('/');
        return new(canonical[..separator],canonical[(separator+1)..]);
    }
    internal static void AddLegacyViews(Dictionary<string,string> values,HashSet<string> keys)
    {
        foreach(var alias in aliases)
        {
            // An old name is added only when its current value exists and the old name is not
            // already present. If two old names share a target, both receive the value.
            if(values.TryGetValue(alias.Value,out var value)&&!values.ContainsKey(alias.Key))
            {values.Add(alias.Key,value);keys.Add(alias.Key);}
        }
    }
    internal static string Migrate(ConfigFile file)
    {
        string path=file.ConfigFilePath;
        // Returns a status message; a missing file counts as a new configuration.
        if(!File.Exists(path)){return "New configuration";}
        var values=new Dictionary<string,string>(StringComparer.Ordinal);
        var canonical=new HashSet<string>(StringComparer.Ordinal);
        string section="";bool hadLegacy=false;int conflicts=0;
        foreach(string raw in File.ReadAllLines(path))
        {
            string line=raw.Trim();
            if(line.Length==0||line.StartsWith("#")||line.StartsWith(";")){continue;}
            if(line.StartsWith("[")&&line.EndsWith("]")){section=line[1..^1];continue;}
            // Skips lines with no '=' as well as lines whose key would be empty.
            int equals=line.IndexOf('=');if(equals<=0){continue;}
            string key=section+"/"+line[..equals].Trim();
            string target=Canonical(key);hadLegacy|=target!=key;
            string value=line[(equals+1)..].Trim();
            // A conflict is counted whenever a later line for the same target carries a different
            // value, whichever one ends up kept.
            if(values.TryGetValue(target,out var existing)&&existing!=value){conflicts++;}
            // A canonical key always overrides legacy values, and legacy values only fill targets
            // with no canonical line yet. Among legacy lines, the later one wins. For example, "[2
            // - Stars] Brightness=1" followed by "[03 - Stars] Brightness=2" keeps 2 and counts
            // one conflict; the reverse order also keeps 2.
            if(key==target){values[target]=value;canonical.Add(target);}
            else if(!canonical.Contains(target)){values[target]=value;}
        }
        bool hasMarker=values.TryGetValue(Marker,out var version)&&version=="1";
        // Any marker value other than "1" aborts before anything is written, so the file is left
        // as it was.
        if(version!=null&&version!="1")
        {throw new InvalidDataException("Unsupported configuration layout "+version+"; existing file retained.");}
        if(!hadLegacy&&hasMarker){return "Configuration layout 1";}
        if(values.Count==0){return "New configuration";}
        // The backup is copied before any write. A GUID name is used when a backup from an earlier
        // run already exists.
        string backup=path+".pre-0.6.0.bak";
        if(File.Exists(backup)){backup=path+".pre-0.6.0."+Guid.NewGuid().ToString("N")+".bak";}
        File.Copy(path,backup);values[Marker]="1";
        var builder=new StringBuilder("# AstralSkies functional configuration; original preserved before migration.\n");
        // Sorting by full path keeps each section's entries together for GroupBy. Only key/value
        // pairs survive; the file's own comments are dropped.
        foreach(var group in values.OrderBy(p=>p.Key,StringComparer.Ordinal)
            .GroupBy(p=>p.Key[..p.Key.IndexOf('/')]))
        {
            builder.Append('\n').Append('[').Append(group.Key).Append("]\n");
            foreach(var entry in group){builder.Append(entry.Key[(entry.Key.IndexOf('/')+1)..]).Append(" = ").Append(entry.Value).Append('\n');}
        }
        // The new text goes to a temporary file that File.Replace swaps in. The finally block
        // removes the temporary file if the replace did not consume it.
        string replacement=path+".migration-"+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            File.WriteAllText(replacement,builder.ToString(),new UTF8Encoding(false));
            File.Replace(replacement,path,null);file.Reload();
        }
        finally{if(File.Exists(replacement)){File.Delete(replacement);}}
        return "Migrated legacy configuration; conflicting entries: "+conflicts+
            " (canonical keys take priority); original backup: "+Path.GetFileName(backup);
    }
}
