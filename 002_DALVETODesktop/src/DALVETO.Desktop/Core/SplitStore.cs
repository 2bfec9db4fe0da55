using System.IO;
using System.Text.Json;
namespace Dalveto.Desktop.Core;
public static class SplitStore{
 static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MivaVan","DALVETO","routing.json");
 public static SplitSettings Load(){try{if(!File.Exists(FilePath))return new();if(new FileInfo(FilePath).Length>32768)throw new ApiException("Файл правил повреждён");return(JsonSerializer.Deserialize<SplitSettings>(File.ReadAllText(FilePath))??new()).Validated();}
 catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or ApiException)
 {throw new ApiException("Не удалось прочитать правила маршрутизации. Сохраните их заново перед подключением");}}
 public static void Save(SplitSettings settings){var text=JsonSerializer.Serialize(settings.Validated());Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath+".tmp",text);File.Move(FilePath+".tmp",FilePath,true);}}
