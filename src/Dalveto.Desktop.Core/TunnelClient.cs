/*
 * Drives the DALVETO tunnel by talking to a separately installed manager over a pipe. Run refuses
 * while other VPN adapters are up, installs the manager through an elevated helper when needed,
 * connects, and sends one JSON request line. Pump then reads JSON event lines, reports them and
 * releases the ready task Run awaits. Cleanup clears the shared pipe and writer, making IsActive
 * false again.
 */
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Dalveto.Desktop.Core;
namespace Dalveto.Desktop.Core;
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TunnelClient
{
 static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 PipeStream? pipe;StreamWriter? writer;Task? pump;
 public bool IsActive=>pipe!=null;public string? ProfileId{get;private set;}
 public Task Connect(string? token,string profileId,SplitSettings split,IProgress<TunnelEvent> progress,CancellationToken ct,bool serverUnavailable=false)
  =>Run(token,profileId,split,progress,ct,"connect",serverUnavailable);
 public Task Control(string action,IProgress<TunnelEvent> progress,CancellationToken ct)
  =>action is "guard-test" or "restore-internet"
   ?Run("","",new SplitSettings(),progress,ct,action)
   :throw new ApiException("Неизвестное действие защиты");
 async Task Run(string? token,string profileId,SplitSettings split,IProgress<TunnelEvent> progress,CancellationToken ct,string action,bool serverUnavailable=false)
 {
  // The pipe stays set until Cleanup, so a second Connect or Control fails here.
  if(IsActive)throw new ApiException("Сначала отключите текущий туннель DALVETO");
  if(action=="connect"&&!VpnProfile.ConnectableId(profileId))throw new ApiException("Некорректный идентификатор профиля");
  // A foreign tunnel is an up adapter other than DALVETO's two whose name or description matches a
  // VPN keyword and that has a non-link-local IPv4 address. Only connect is refused because of
  // one.
  var foreign=NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.OperationalStatus==OperationalStatus.Up
   &&n.Name is not("DALVETO-AWG"or"DALVETO-PROXY")
   &&Regex.IsMatch(n.Description+" "+n.Name,"amnezia|wintun|wireguard|openvpn|tap-windows|hysteria|xray|sing.box",RegexOptions.IgnoreCase)
   &&n.GetIPProperties().UnicastAddresses.Any(a=>a.Address.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork&&!a.Address.ToString().StartsWith("169.254.")));
  if(action=="connect"&&foreign!=null)throw new ApiException("Сначала отключите другой VPN в Windows. Два полных туннеля одновременно могут нарушить маршруты и DNS");
  try
  {
   var hash=EngineBundle.HelperHash;
   // Установка или обновление выполняются отдельным helper-процессом;
   // исходный сеанс пользователя остается обычным после Windows UAC.
   if(!ManagerConnection.Installed(hash))await InstallManager(progress,ct);
   progress.Report(new("starting","Запускаем сетевой сервис DALVETO…"));
   pipe=await ManagerConnection.Connect(hash,ct);
   // No byte-order mark precedes the first JSON line. The pipe stays open for Pump's reader, and
   // each request is flushed at once.
   ProfileId=profileId;writer=new(pipe,new UTF8Encoding(false),4096,true){AutoFlush=true};
   await writer.WriteLineAsync(JsonSerializer.Serialize(new TunnelRequest{Action=action,Token=token,ProfileId=profileId,Split=split.Validated(),ServerUnavailable=serverUnavailable},Json));
   var ready=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
   pump=Pump(progress,ready);
   // Pump completes ready on connected, limited, stopped or checked, and faults it on error
   // states, which land in the catch below.
   await ready.Task.WaitAsync(ct);
  }catch(Exception ex)
  {
   // Disposing the pipe ends Pump's read loop, so its cleanup can run before the 45-second wait
   // gives up.
   pipe?.Dispose();
   if(pump!=null)try{await pump.WaitAsync(TimeSpan.FromSeconds(45));}catch{}
   await Cleanup();
   if(ex is Win32Exception w&&w.NativeErrorCode is 1223)
    throw new ApiException("Запрос администратора отменён. VPN не подключён");
   // A cancellation while ct is not cancelled comes from a timeout such as the 60-second install
   // limit.
   if(ex is OperationCanceledException&&!ct.IsCancellationRequested)
    throw new ApiException("Помощник DALVETO не ответил. Повторите подключение");
   throw;
  }
 }
 static async Task InstallManager(IProgress<TunnelEvent> progress,CancellationToken ct)
 {
  // The process id plus a random GUID gives each install attempt its own pipe name.
  var name=$"DALVETO-{Environment.ProcessId}-{Guid.NewGuid():N}";
  using var installPipe=LocalPipe.Create(name,WindowsIdentity.GetCurrent().User!.Value);
  var stage=await Task.Run(EngineBundle.Extract,ct);
  Process? installer=null;
  try
  {
   progress.Report(new("elevating","Подтвердите установку или обновление сетевого сервиса DALVETO. Дальнейшие подключения не требуют прав администратора"));
   installer=await Task.Run(()=>Process.Start(new ProcessStartInfo(Path.Combine(stage,"Dalveto.TunnelHost.exe"))
   {
    Arguments=$"--install-manager {name} {Environment.ProcessId}",
    UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden
   }),ct)??throw new ApiException("Windows не запустила установщик сетевого сервиса DALVETO");
   using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(60));
   await installPipe.WaitForConnectionAsync(timeout.Token);
   // Confirms that the connected client is the started installer before reading its reply.
   LocalPipe.VerifyClient(installPipe,installer.Id);
   using var reader=new StreamReader(installPipe,Encoding.UTF8,false,4096,true);
   var line=await LocalPipe.ReadLine(reader,timeout.Token);
   var result=line is null?null:JsonSerializer.Deserialize<TunnelEvent>(line,Json);
   if(result?.State!="installed")throw new ApiException(result?.Message??"Сетевой сервис DALVETO не установлен");
   await installer.WaitForExitAsync(timeout.Token);
   if(installer.ExitCode!=0)throw new ApiException("Установка сетевого сервиса DALVETO не завершилась");
  }
  finally
  {
   // The stage is deleted only if no installer started or it exited within 3 seconds, so files are
   // not removed under a running helper.
   var exited=installer==null;
   if(installer!=null)
   {
    try{await installer.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));exited=true;}catch{}
    installer.Dispose();
   }
   if(exited)EngineCleanup.CleanStage(stage);
  }
 }
 /// <summary>
 /// Reads JSON event lines until the pipe closes or a terminal state arrives. Connected and limited
 /// release ready but keep reading. The finally faults ready, which has no effect once it has
 /// completed, and then calls Cleanup.
 /// </summary>
 async Task Pump(IProgress<TunnelEvent> progress,TaskCompletionSource ready)
 {
  var terminal=false;
  try
  {
   using var reader=new StreamReader(pipe!,Encoding.UTF8,false,4096,true);
   for(string?line;(line=await LocalPipe.ReadLine(reader,CancellationToken.None))!=null;)
   {
    var evt=JsonSerializer.Deserialize<TunnelEvent>(line,Json)??throw new IOException();
    progress.Report(evt);
    if(evt.State is "connected" or "limited")ready.TrySetResult();
    if(evt.State is "error" or "cleanup-error" or "blocked"){ready.TrySetException(new ApiException(evt.Message));terminal=true;break;}
    if(evt.State is "stopped" or "checked"){ready.TrySetResult();terminal=true;break;}
   }
   if(!terminal)progress.Report(new("error","Помощник завершил работу. Дождитесь штатного отключения службы перед повторной попыткой"));
  }
  catch
  {
   if(!terminal)progress.Report(new("error","Связь с помощником потеряна. Он отключает туннель"));
  }
  finally{ready.TrySetException(new ApiException("Подключение не завершено"));await Cleanup();}
 }
 public async Task Disconnect()
 {
  // If the request cannot be written, disposing the pipe stops Pump.
  if(writer!=null)try{await writer.WriteLineAsync(JsonSerializer.Serialize(new TunnelRequest{Action="disconnect"},Json));}catch(IOException){pipe?.Dispose();}
  // Cleanup then happens in Pump's finally. After 45 seconds the pipe is disposed and the caller
  // is told the tunnel is still stopping.
  if(pump!=null)
   try{await pump.WaitAsync(TimeSpan.FromSeconds(45));}
   catch(TimeoutException){pipe?.Dispose();throw new ApiException("Туннель ещё останавливается. Дождитесь восстановления сети");}
  else await Cleanup();
 }
 /// <summary>
 /// Fields are nulled before disposal, so a later call from Run, Pump or Disconnect finds nothing
 /// to dispose.
 /// </summary>
 Task Cleanup(){var w=writer;writer=null;var p=pipe;pipe=null;try{w?.Dispose();}catch(Exception ex)when(ex is IOException or ObjectDisposedException){}p?.Dispose();ProfileId=null;return Task.CompletedTask;}
}
