namespace Dalveto.Desktop.Core;

/// <summary>Одна отменяемая проверка интернета вне пользовательского потока.</summary>
public sealed class BackgroundInternetCheck : IDisposable
{
    private readonly Func<CancellationToken, Task<(bool Passed, string Reason, long Bytes)>> request;
    private readonly CancellationTokenSource stop = new();
    private Task<(bool Passed, string Reason, long Bytes)>? pending;
    private DateTimeOffset next;
    private bool disposed;
    public BackgroundInternetCheck(Func<CancellationToken, Task<(bool,string,long)>> request)=>this.request=request;
    public bool Pending => pending is not null && !pending.IsCompleted;
    /// <summary>Возвращает результат однократно, не блокируя поток клавиатуры и сигналов.</summary>
    public (bool Passed, string Reason, long Bytes)? Poll()
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        (bool Passed, string Reason, long Bytes)? result=null;
        if(pending is {IsCompleted:true})
        {
            result=pending.GetAwaiter().GetResult();
            pending=null;
            next=DateTimeOffset.UtcNow.AddSeconds(result.Value.Passed ? 20 : 2);
        }
        if(pending is null && DateTimeOffset.UtcNow>=next)
        {
            var token=stop.Token;
            pending=Task.Run(async()=>
            {
                try{return await request(token).ConfigureAwait(false);}
                catch(OperationCanceledException){return(false,"cancelled",0L);}
                catch{return(false,"probe-error",0L);}
            });
        }
        return result;
    }
    public void Dispose()
    {
        if(disposed)return;
        disposed=true; stop.Cancel(); stop.Dispose();
    }
}
