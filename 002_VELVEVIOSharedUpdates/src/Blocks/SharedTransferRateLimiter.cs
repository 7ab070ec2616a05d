/*
 * Throttles transfers with a token bucket that callers share: bytes accrue at the set rate up to
 * one quantum, and each transfer waits until enough have accrued before it reads or writes.
 * Changing the rate completes the current signal and replaces it, so waiters wake and work out
 * their wait again.
 */
namespace VELVEVIO.Shared.Updates.Blocks;

public sealed class SharedTransferRateLimiter {
 private readonly TimeProvider time;
 private readonly int quantumBytes;
 private readonly object sync=new();
 private long last;
 private double bytesPerSecond;
 private double tokens;
 private TaskCompletionSource changed=NewSignal();

 public SharedTransferRateLimiter(double maximumMbps,int maximumBurstBytes=64*1024,TimeProvider?timeProvider=null) {
     if(maximumBurstBytes is<1024 or>1024*1024) throw new ArgumentOutOfRangeException(nameof(maximumBurstBytes));
     // The bucket starts empty, so the first transfer waits for tokens to accrue from the moment
     // of construction.
     time=timeProvider??TimeProvider.System; last=time.GetTimestamp(); quantumBytes=maximumBurstBytes; SetLimitMbps(maximumMbps);}

 private static TaskCompletionSource NewSignal()=>new(TaskCreationOptions.RunContinuationsAsynchronously);
 private void Refill() { long now=time.GetTimestamp();
  // Capping at quantumBytes keeps a burst to one quantum, however long the limiter sat idle.
  tokens=Math.Min(quantumBytes,tokens+time.GetElapsedTime(last,now).TotalSeconds*bytesPerSecond); last=now; }
 public void SetLimitMbps(double value) { if(!double.IsFinite(value)||value<0||value>1_000_000) throw new ArgumentOutOfRangeException(nameof(value));
  // Refilling first credits the time before the change at the old rate; 8 Mbps gives 1,000,000
  // bytes per second.
  lock(sync) { Refill(); bytesPerSecond=value*1_000_000/8; if(value==0) tokens=0;
    TaskCompletionSource old=changed; changed=NewSignal(); old.TrySetResult(); } }

 public async Task WaitAsync(int payloadBytes,CancellationToken token=default) {
  // Tokens never exceed the quantum, so a larger payload could never be admitted.
  if(payloadBytes<0||payloadBytes>quantumBytes) throw new ArgumentOutOfRangeException(nameof(payloadBytes));
  while(payloadBytes>0) { token.ThrowIfCancellationRequested(); Task signal; TimeSpan? wait;
   lock(sync) { Refill(); if(tokens>=payloadBytes) { tokens-=payloadBytes; return; } signal=changed.Task;
     // Needing 65,536 bytes from empty at 1,000,000 bytes per second waits about 66 ms; the 1 s
     // cap forces the balance to be checked again.
     wait=bytesPerSecond==0?null:TimeSpan.FromSeconds(Math.Clamp((payloadBytes-tokens)/bytesPerSecond,.001,1)); }
   if(wait is null) await signal.WaitAsync(token).ConfigureAwait(false);
   else { using var stop=CancellationTokenSource.CreateLinkedTokenSource(token); Task delay=Task.Delay(wait.Value,time,stop.Token);
     Task ack=await Task.WhenAny(signal,delay).WaitAsync(token).ConfigureAwait(false); stop.Cancel();
     if(ack==delay) await delay.ConfigureAwait(false); } } }

 public async Task WriteAsync(Stream destination,ReadOnlyMemory<byte> bytes,CancellationToken token=default) { int offset=0;
  while(offset<bytes.Length) { int count=Math.Min(quantumBytes,bytes.Length-offset); await WaitAsync(count,token).ConfigureAwait(false);
    await destination.WriteAsync(bytes.Slice(offset,count),token).ConfigureAwait(false); offset+=count; } }
 public async Task<int> ReadAsync(Stream source,Memory<byte> bytes,CancellationToken token=default) {
  // The full count is charged before reading, even when the stream returns fewer bytes.
  int count=Math.Min(quantumBytes,bytes.Length); await WaitAsync(count,token).ConfigureAwait(false);
  return await source.ReadAsync(bytes[..count],token).ConfigureAwait(false); }
}
