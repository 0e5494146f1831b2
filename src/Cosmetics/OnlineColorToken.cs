/*
 * Encodes a preset color id as lobby text, "1:" followed by the id, and sends "-" for anything
 * else. Decode gives back only prefixed preset ids, and Update keeps the previous choice when the
 * lobby value is empty.
 */
using System;
namespace BoplReborn.Cosmetics{
internal static class OnlineColorToken{const string Version="1:";internal static string Encode(string id){return TryPreset(id,out _)?Version+id:"-";}
internal static string Decode(string value){if(value==null||value.Length>70||!value.StartsWith(Version,StringComparison.Ordinal))return null;var id=value.Substring(Version.Length);return TryPreset(id,out _)?id:null;}
internal static string Update(string previous,string value){return string.IsNullOrEmpty(value)?previous:Decode(value);}
internal static bool TryPreset(string id,out uint pigment){if(id!=null)foreach(var p in Palette.Presets)if(p.Id==id){pigment=p.Pigment;return true;}pigment=0;return false;}}
}
