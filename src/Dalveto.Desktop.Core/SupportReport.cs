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
  return boundary>=0&&boundary+1<bounded.Length?bounded[(boundary+1)..]:bounded;
 }
 public static string Comment(string? text)
 {
  var value=(text??"").Trim();
  return value.Length>MaxComment?value[..MaxComment].TrimEnd():value;
 }
 public static string? Read(string path)
 {
  try
  {
   var source=new FileInfo(path);
   if(!source.Exists||source.Length<=0)return null;
   using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
   if(stream.Length>MaxFile)stream.Seek(-MaxFile,SeekOrigin.End);
   using var reader=new StreamReader(stream);
   var result=Tail(reader.ReadToEnd());
   return result.Length==0?null:result;
  }
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
  {return null;}
 }
}
