/*
 * Defines plain data shapes for a patch manifest, a payload-and-signature envelope and an install
 * journal, plus JSON helpers that use a 2,097,152-character limit when writing and reading.
 */
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace SyraTix {
 public sealed class PatchFile { public string path, sha256; public long size; }
 public sealed class Manifest { public int schema; public long release; public string created, expires, title; public PatchFile[] files; public Dictionary<string,string> compatibility; }
 public sealed class Envelope { public string payload, signature; }
 public sealed class JournalEntry { public string path; public bool existed; }
 public sealed class Journal { public bool committed; public List<JournalEntry> entries = new List<JournalEntry>(); }
 public static class Json {
  public static string Write(object x) { return new JavaScriptSerializer{MaxJsonLength=2097152}.Serialize(x); }
  /// <summary>
  /// Input longer than the limit throws IOException before any parsing, so a 3,000,000-character
  /// response fails at once.
  /// </summary>
  public static T Read<T>(string s) { if (s.Length > 2097152) throw new IOException("Response is too large."); return new JavaScriptSerializer{MaxJsonLength=2097152}.Deserialize<T>(s); }
 }
}
