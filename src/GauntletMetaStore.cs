/*
 * Loads and saves a local profile's arena career as JSON under Unity's persistent data path, with
 * one cached copy per profile key. When the primary file is missing, it imports the valid legacy
 * copy with the most Glory earned from older BepInEx config locations and writes it to the new
 * path. Saves go through a temporary file and keep a .bak of the previous save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using RoR2;
using UnityEngine;
namespace BazaarGauntlet {
internal static class GauntletMetaStore {
 private static readonly Dictionary<string,GauntletCareer> careers=new Dictionary<string,GauntletCareer>();
 private static string Key(LocalUser user)=>user?.userProfile?.fileName;
 /// <summary>
 /// The file name is the 64-character SHA-256 hex digest of the profile file name plus .json, so
 /// the profile name never appears in the path.
 /// </summary>
 private static string FileName(string key){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-","")+".json";}
 private static string PathFor(string key)=>Path.Combine(Application.persistentDataPath,"ArenaGauntlet","careers",FileName(key));
 /// <summary>
 /// Paths are yielded lazily: first the current config folder, then the same file in every sibling
 /// profile. This only happens when the parent of the BepInEx root's parent folder is named
 /// profiles. A listing failure ends the sequence without an error.
 /// </summary>
 private static IEnumerable<string> LegacyPaths(string key) { var name=FileName(key); yield return Path.Combine(BepInEx.Paths.ConfigPath,"ArenaGauntlet","careers",name); var root=Directory.GetParent(BepInEx.Paths.BepInExRootPath)?.Parent; if(root==null||!root.Exists||!root.Name.Equals("profiles",StringComparison.OrdinalIgnoreCase))yield break; DirectoryInfo[] profiles; try{profiles=root.GetDirectories();}catch(Exception){yield break;} foreach(var profile in profiles) yield return Path.Combine(profile.FullName,"BepInEx","config","ArenaGauntlet","careers",name); }
 private static GauntletCareer Read(string path){var loaded=GauntletMetaPolicy.Normalize(JsonUtility.FromJson<GauntletCareer>(File.ReadAllText(path,Encoding.UTF8)));if(!GauntletMetaPolicy.Valid(loaded))throw new FormatException("Invalid career data.");return loaded;}
 private static GauntletCareer TryRead(string path){ try{return Read(path);}catch(Exception) {return null;} }
 internal static GauntletCareer For(LocalUser user){
  string key=Key(user); if(string.IsNullOrEmpty(key))return null; if(careers.TryGetValue(key,out var cached))return cached;
  var loaded=new GauntletCareer(); string primary=PathFor(key);
  // An unreadable primary file returns null without caching. The next call retries, and the file
  // is never overwritten by a blank career.
  if(File.Exists(primary))try{loaded=Read(primary);}catch(Exception ex){GauntletPlugin.Log.LogError("Arena career could not be loaded; original save preserved: "+ex.Message);return null;}
  else { var imported=LegacyPaths(key).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).Select(TryRead).Where(c=>c!=null).OrderByDescending(c=>c.Earned).FirstOrDefault();
    // A failed save still caches and returns the imported career; only the log message depends on
    // the save succeeding.
    if(imported!=null){careers[key]=imported;if(Save(user))GauntletPlugin.Log.LogInfo($"Arena career imported from a previous version ({imported.Earned} Glory earned).");return imported;} }
  // With no file anywhere, a fresh career is cached but not written until Save is called.
  careers[key]=loaded; return loaded;
 }
 /// <summary>
 /// A reset keeps Receipts and Received, and the old career is put back in the cache if the save
 /// fails.
 /// </summary>
 internal static bool Reset(LocalUser user){var saved=For(user);string key=Key(user);if(saved==null||string.IsNullOrEmpty(key))return false;careers[key]=new GauntletCareer{Receipts=saved.Receipts,Received=saved.Received};if(Save(user))return true;careers[key]=saved;return false;}
 /// <summary>
 /// Writes UTF-8 without a byte order mark. File.Replace keeps the prior save as .bak, and the very
 /// first save is a plain move.
 /// </summary>
 internal static bool Save(LocalUser user){var c=For(user); string key=Key(user); if(c==null||string.IsNullOrEmpty(key))return false; try{string path=PathFor(key);Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+".tmp";File.WriteAllText(temp,JsonUtility.ToJson(c,true),new UTF8Encoding(false));if(File.Exists(path))File.Replace(temp,path,path+".bak");else File.Move(temp,path);return true;}catch(Exception ex){GauntletPlugin.Log.LogError("Arena career save failed: "+ex.Message);return false;}}
}
}
