/*
 * Keeps support text within fixed bounds. Read loads at most the last 4 MiB of a log file, shared
 * with writers, and returns null when the file is missing, empty, unreadable or yields nothing.
 * Tail and Comment trim the log and the user's words, and With joins them.
 */
using System.IO;
namespace Dalveto.Desktop.Core;
public static class SupportReport{
 public const int MaxReport=60000,MaxComment=1000;
 const long MaxFile=4L*1024*1024;
 public static string Tail(string log)
 {
  var text=(log??"").Replace("\r\n","\n").TrimEnd('\n');
  if(text.Length<=MaxReport)return text;
  var bounded=text[^MaxReport..];
  int boundary=bounded.IndexOf('\n');
  // If the cut has no newline, or its only newline is the last character, the window is returned
  // as is.
  return boundary>=0&&boundary+1<bounded.Length?bounded[(boundary+1)..]:bounded;
 }
 public static string Comment(string? text)
 {
  var value=(text??"").Trim();
  return value.Length>MaxComment?value[..MaxComment].TrimEnd():value;
 }
 /// <summary>Слова пользователя, затем отчёт; всё вместе не длиннее MaxReport.</summary>
 public static string With(string report,string? comment)
 {
  var words=Comment(comment);
  var head=words.Length==0?"":"Комментарий пользователя:\n"+words+"\n\n";
  var tail=Tail(report);var room=Math.Max(0,MaxReport-head.Length);
  // Only the log tail is shortened further, so the user's comment always survives whole.
  return head+(tail.Length>room?tail[^room..]:tail);
 }
 public static string? Read(string path)
 {
  try
  {
   var source=new FileInfo(path);
   if(!source.Exists||source.Length<=0)return null;
   using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
   // For a 10 MiB log, reading starts 4 MiB before the end.
   if(stream.Length>MaxFile)stream.Seek(-MaxFile,SeekOrigin.End);
   using var reader=new StreamReader(stream);
   var result=Tail(reader.ReadToEnd());
   return result.Length==0?null:result;
  }
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
  {return null;}
 }
}
