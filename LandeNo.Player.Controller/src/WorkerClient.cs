namespace LandeNo.Player.Controller;

using System.Diagnostics;
using System.Text;
using System.Text.Json;
using LandeNo.Player.Protocol;

/// <summary>
/// Runs the audio worker program (LandeNo.Player.Worker, installed beside the player) and speaks
/// to it over stdin/stdout, one JSON object a line: a Command out, a Snapshot back. The worker is
/// started on the first command and again after it has exited.
/// </summary>
public sealed class WorkerClient(string? executablePath=null):IAsyncDisposable{
 readonly string executable=executablePath??Path.Combine(AppContext.BaseDirectory,"LandeNo.Player.Worker"+(OperatingSystem.IsWindows()?".exe":""));
 Process? process;
 /// <summary>A worker that gives no answer within ten seconds is ended, and the command throws TimeoutException.</summary>
 public async Task<Snapshot> Send(Command command){
  if(process is not{HasExited:false}){process?.Dispose();process=Process.Start(new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=new UTF8Encoding(false)})??throw new IOException("The audio worker did not start.");}
  await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(command));
  await process.StandardInput.FlushAsync();
  string? line;
  try{line=await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));}
  catch(TimeoutException){process.Kill(true);throw;}
  return JsonSerializer.Deserialize<Snapshot>(line??throw new IOException("The audio worker closed its output."))??throw new InvalidDataException("The audio worker sent no snapshot.");
 }
 /// <summary>Closing stdin ends the worker; one that has not exited after two seconds is killed.</summary>
 public async ValueTask DisposeAsync(){
  if(process is null)return;
  try{process.StandardInput.Close();await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2));}
  catch(Exception e)when(e is TimeoutException or IOException){if(!process.HasExited)process.Kill(true);}
  finally{process.Dispose();process=null;}
 }
}
