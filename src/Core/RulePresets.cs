/*
 * Keeps up to 24 named match-rule presets in ordinal name order, with undo for the latest
 * deletion, and round-trips them through text. Save is the single gate for names and capacity, and
 * Rename, Restore and Parse all go through it.
 */
namespace BoplReborn.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal sealed class RulePresets
{
    private readonly SortedDictionary<string,MatchRules> items=
        new(StringComparer.Ordinal);
    private KeyValuePair<string,MatchRules>? deleted;
    internal IReadOnlyList<string> Names=>items.Keys.ToArray();
    internal bool CanRestore=>deleted.HasValue&&!items.ContainsKey(deleted.Value.Key);
    internal MatchRules Get(string name)=>items[name];
    /// <summary>
    /// Names are 1 to 18 letters, digits, spaces, hyphens or underscores, not all spaces; replacing
    /// an existing name works even at 24 entries.
    /// </summary>
    internal bool Save(string name,MatchRules rules)
    {if(name.Length<1||name.Length>18||string.IsNullOrWhiteSpace(name)||
        name.Any(ch=>!char.IsLetterOrDigit(ch)&&ch!=' '&&ch!='-'&&ch!='_')||
        (!items.ContainsKey(name)&&items.Count>=24))return false;
        items[name]=rules;return true;}
    internal bool Rename(string from,string to)
    {if(items.ContainsKey(to)||!items.TryGetValue(from,out var rules))return false;
        // At the cap a new name would be refused, so the old entry goes first and is put back if
        // the new name is rejected.
        if(items.Count==24){items.Remove(from);if(Save(to,rules))return true;
            items.Add(from,rules);return false;}
        if(!Save(to,rules))return false;items.Remove(from);return true;
    }
    internal bool Delete(string name)=>
        items.TryGetValue(name,out var rules)&&
        (deleted=new KeyValuePair<string,MatchRules>(name,rules))!=null&&
        items.Remove(name);
    internal bool Restore()=>CanRestore&&Save(deleted!.Value.Key,deleted.Value.Value)&&
        (deleted=null)==null;
    internal string Serialize()=>string.Join(";",items.Select(item=>
        Encode(item.Key,item.Value)).Concat(deleted!=null?new[]
        {"!"+Encode(deleted.Value.Key,deleted.Value.Value)}:Array.Empty<string>()));
    /// <summary>
    /// Base64 holds no colon, so the first colon in an entry always separates the name from the
    /// rules.
    /// </summary>
    private static string Encode(string name,MatchRules rules)=>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(name))+":"+rules.Serialize();
    internal static RulePresets Parse(string content)
    {var result=new RulePresets();
        foreach(var item in content.Split(new[]{';'},
            StringSplitOptions.RemoveEmptyEntries))
        try{var removal=item[0]=='!';var colon=item.IndexOf(':');
            if(colon<1)continue;var name=Encoding.UTF8.GetString(
                Convert.FromBase64String(item[(removal?1:0)..colon]));
            var rules=MatchRules.Parse(item[(colon+1)..]);
            if(!removal)result.Save(name,rules);else{var probe=new RulePresets();
                // A probe checks the deleted entry's name, and a later valid '!' entry replaces an
                // earlier one.
                if(probe.Save(name,rules))result.deleted=
                    new(name,rules);}}
        catch(ArgumentException){}
        catch(FormatException){}
        catch(OverflowException){}
        return result;
    }
}
