/*
 * Runs a supplied asynchronous delegate once when data changes and again on each one-minute timer
 * tick, keeping the returned text or a fixed fallback message in LastStatus. A busy flag stops
 * runs from overlapping, and preview mode or closing blocks every run.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
namespace DarenAssist.App;

internal sealed class UploadControl:UserControl{
    private readonly bool safeSmoke;private CancellationTokenSource?request;private bool busy;private bool closing;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal Func<string,CancellationToken,Task<string>>?RunAsync{get;set;}
    private readonly Timer timer=new(){Interval=60000};
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal string LastStatus{get;private set;}="等待账号软件使用权。";
    internal UploadControl(bool preview){safeSmoke=preview;timer.Tick+=async(_,_)=>await ExecuteAsync();}
    private async Task ExecuteAsync(string?unused=null){
        // A run that is still in progress causes later ticks or notifications to be dropped, not
        // queued.
        if(safeSmoke||busy||closing||RunAsync==null)return;
        busy=true;request=new CancellationTokenSource();
        // The string argument is passed as null; once closing has begun, results no longer
        // overwrite LastStatus.
        try{var result=await RunAsync(null!,request.Token);if(!closing)LastStatus=result;}
        catch(OperationCanceledException){if(!closing)LastStatus="请求已取消，未确认数据保留。";}
        catch{if(!closing)LastStatus="尚未入库，数据保留；稍后自动重试。";}
        finally{request.Dispose();request=null;busy=false;}
    }
    internal async void NotifyDataChanged(){if(safeSmoke||closing||IsDisposed)return;
        // The timer starts before the immediate run, so later runs keep coming every 60 seconds
        // whatever this one returns.
        timer.Start();await ExecuteAsync();}
    /// <summary>
    /// The closing flag is set before cancelling, so the cancelled run leaves LastStatus unchanged.
    /// </summary>
    internal void StopForClose(){closing=true;timer.Stop();request?.Cancel();}
    protected override void Dispose(bool disposing){if(disposing){StopForClose();timer.Dispose();}base.Dispose(disposing);}
}
