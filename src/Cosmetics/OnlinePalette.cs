/*
 * Publishes the local player's preset color to Steam lobby member data, caches each other member's
 * decoded choice, and applies choices to character previews and avatar borders. Read refreshes the
 * cache at most every 0.4 seconds of unscaled time unless forced, and Preview calls Read itself.
 * Painted materials and border colors are tracked per image so they can be undone. A new lobby id,
 * or a call to Clear, restores them, destroys the cloned materials and drops all cached state.
 */
using System;
namespace BoplReborn.Cosmetics{
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.UI;
internal sealed class OnlinePalette{const string Key="boplreborn.color.v1";
/// <summary>
/// Maps a member's Steam id to a decoded preset id; a member with no valid choice has no entry.
/// </summary>
private readonly Dictionary<ulong,string> peers=new Dictionary<ulong,string>();
/// <summary>
/// A scratch set that Read reuses to find cached peers who have left the lobby.
/// </summary>
private readonly HashSet<ulong> missing=new HashSet<ulong>();
private readonly Dictionary<Image,(Material Original,Material Painted,string Choice)> previews=new Dictionary<Image,(Material,Material,string)>();
private readonly Dictionary<Image,(Material Target,Color Original,Color Painted)> avatarBorders=new Dictionary<Image,(Material,Color,Color)>();
private static readonly int AvatarBorder=Shader.PropertyToID("_Blue");
private ulong lobbyId;private float refreshAt;private string published;
private bool reported;

internal void Publish(string id){if(!SteamClient.IsValid||SteamManager.instance==null)return;var lobby=SteamManager.instance.currentLobby;if(lobby.Id==0u)return;
TrackLobby(lobby.Id);var encoded=OnlineColorToken.Encode(id);
// Skips the write when the value is unchanged and the lobby still holds it, so a call every frame
// does not resend. A value the lobby has lost is written again.
if(published==encoded&&lobby.GetMemberData(new Friend(SteamClient.SteamId),Key)==encoded)return;
lobby.SetMemberData(Key,encoded);published=encoded;}

/// <summary>Rebuild the cached peer-owned palette answer when needed.</summary>
internal void Read(bool force=false){if(!SteamClient.IsValid||SteamManager.instance==null)return;var lobby=SteamManager.instance.currentLobby;if(lobby.Id==0u)return;
TrackLobby(lobby.Id);if(!force&&Time.unscaledTime<refreshAt)return;refreshAt=Time.unscaledTime+.4f;
missing.Clear();foreach(var peer in peers.Keys)missing.Add(peer);
foreach(var member in lobby.Members){missing.Remove(member.Id);peers.TryGetValue(member.Id,out var previous);
// An empty value keeps the previous choice, while "-" or malformed text removes the member's
// entry.
var next=OnlineColorToken.Update(previous,lobby.GetMemberData(member,Key));
if(next!=null)peers[member.Id]=next;else peers.Remove(member.Id);}
foreach(var peer in missing)peers.Remove(peer);}

/// <summary>Choice for one connected player; null if unknown.</summary>
internal string Choice(ulong member){
// The local choice comes from what was last published, not from a round trip through the lobby.
if(member==SteamClient.SteamId)return OnlineColorToken.Decode(published);
return peers.TryGetValue(member,out var id)?id:null;}

private void TrackLobby(ulong id){if(lobbyId==id)return;Clear();lobbyId=id;}

internal void Preview(CSBox_online box){
if(!box.isVisible||box.connectedPlayer==null||box.characters==null)return;Read();
var id=Choice(box.connectedPlayer.id);
foreach(var image in box.characters){if(image==null)continue;
var tracked=previews.TryGetValue(image,out var old);
if(!OnlineColorToken.TryPreset(id,out var pigment)){if(tracked)Release(image,old.Original,old.Painted);continue;}
// If the choice is the same and the image still shows the painted or the original material, the
// existing clone is reattached. Any other material means something else replaced it, so the old
// clone is released.
if(tracked&&old.Choice==id&&(image.material==old.Painted||image.material==old.Original)){if(image.material!=old.Painted)image.material=old.Painted;continue;}
if(tracked)Release(image,old.Original,old.Painted);
var original=image.material;
if(original==null||!original.HasProperty("_MainColor")||!original.HasProperty("_ShadowColor"))continue;
// Per-preview clone so the original can be restored.
var painted=new Material(original);CosmeticsModule.PaintPreview(painted,pigment);
previews[image]=(original,painted,id);image.material=painted;image.SetMaterialDirty();}}
/// <summary>Tint an avatar border with a player's chosen color.</summary>
internal void PaintAvatarBorder(Image image,string choice){
if(image==null)return;
// Drop a stale tint when the rendered material has changed.
var tracked=avatarBorders.TryGetValue(image,out var tint);
var material=image.materialForRendering;
if(tracked&&tint.Target!=material){RestoreAvatarBorder(tint);avatarBorders.Remove(image);tracked=false;}
if(material==null||!material.HasProperty(AvatarBorder)||!OnlineColorToken.TryPreset(choice,out var pigment)){
if(tracked){RestoreAvatarBorder(tint);avatarBorders.Remove(image);}return;}
// Keep the saved original while our own paint is still in place. RGB only:
// never replace player opacity.
var live=material.GetColor(AvatarBorder);
// If the live color differs from the last paint, something else changed it, and that color becomes
// the new original to restore later.
var originalColor=tracked&&live==tint.Painted?tint.Original:live;
var painted=CosmeticsModule.ToColor(pigment);painted.a=originalColor.a;
if(live!=painted)material.SetColor(AvatarBorder,painted);
avatarBorders[image]=(material,originalColor,painted);}
// Restore only while our own paint is unchanged.
private static void RestoreAvatarBorder((Material Target,Color Original,Color Painted)tint){
if(tint.Target!=null&&tint.Target.GetColor(AvatarBorder)==tint.Painted)
tint.Target.SetColor(AvatarBorder,tint.Original);}

private void Release(Image image,Material original,Material painted){
// Tracking is removed first. The original goes back only if the image still shows the clone, and
// then the clone is destroyed.
previews.Remove(image);
if(image!=null&&image.material==painted)image.material=original;
if(painted!=null)UnityEngine.Object.Destroy(painted);}

internal void Clear(){
foreach(var entry in previews){var image=entry.Key;var (original,painted,_)=entry.Value;
if(image!=null&&image.material==painted)image.material=original;
if(painted!=null)UnityEngine.Object.Destroy(painted);}previews.Clear();
foreach(var entry in avatarBorders)RestoreAvatarBorder(entry.Value);avatarBorders.Clear();
peers.Clear();missing.Clear();lobbyId=0;published=null;refreshAt=0;reported=false;}
internal void ReportOnce(Exception error,Action<string,string,Exception>report){
// Only the first error after construction or after the last Clear is reported.
if(reported)return;reported=true;report.Invoke("cosmetics.online","lobby_color_error",error);}}
}
