/*
 * Runs a local HTTP server that receives an encrypted API key from a confirmation page, decrypts
 * it with AES-GCM, checks it and passes it to ILkKeySyncHandler in the background. Start launches
 * RunAsync, which keeps restarting the listener until cancelled, and AcceptLoopAsync serves
 * requests one at a time through HandleRequest. Each confirm request is recorded by requestId in
 * _requests, so the page can poll the status path for the handler's outcome. Start, Stop and
 * SetStatus share _sync, and Stop cancels the loop and closes the current listener.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TradeSystem.Abstractions.Lk;

namespace TradeSystem.Services.Lk;

/// <summary>Локальный HTTP-слушатель на порту 8765. Страница подтверждения передаёт зашифрованный ключ API; слушатель расшифровывает его (AES-GCM), проверяет и отдаёт <see cref="ILkKeySyncHandler"/>. Результат страница получает опросом статуса.</summary>
public sealed class LkKeySyncListener : ILkKeySyncListener, IDisposable
{
 private readonly ILkKeySyncHandler _handler;
 private readonly ILogger<LkKeySyncListener> _logger;
 /// <summary>
 /// Non-null while started; Start checks it to stay idempotent, and Stop swaps it to null under
 /// _sync.
 /// </summary>
 private CancellationTokenSource? _cts;
 /// <summary>
 /// Holds the running listener so that Stop can close it and unblock GetContextAsync; RunAsync sets
 /// and clears it under _sync.
 /// </summary>
 private HttpListener? _listener;
 private Task? _loopTask;
 private LkKeySyncListenerStatus _status; private Action<LkKeySyncListenerStatus>? _statusChanged;
 /// <summary>
 /// Adds and removes handlers without a lock: each pass combines into a snapshot and retries if
 /// CompareExchange finds another thread changed _statusChanged meanwhile.
 /// </summary>
 public event Action<LkKeySyncListenerStatus>? StatusChanged { add { var h=_statusChanged; Action<LkKeySyncListenerStatus>? p; do { p=h; var n=(Action<LkKeySyncListenerStatus>?)Delegate.Combine(p,value); h=System.Threading.Interlocked.CompareExchange(ref _statusChanged,n,p);} while(!ReferenceEquals(h,p)); } remove { var h=_statusChanged; Action<LkKeySyncListenerStatus>? p; do { p=h; var n=(Action<LkKeySyncListenerStatus>?)Delegate.Remove(p,value); h=System.Threading.Interlocked.CompareExchange(ref _statusChanged,n,p);} while(!ReferenceEquals(h,p)); } }

 /// <summary>Идентификатор биржи со страницы → идентификатор провайдера.</summary>
 private static readonly IReadOnlyDictionary<string,string> ExchangeIds = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)
 { [c.mj.ecg()]=c.mj.efy(), [c.mj.efz()]=c.mj.ega(), [c.mj.egb()]=c.mj.ecv(), [c.mj.egc()]=c.mj.dtv() };
 /// <summary>Сколько хранится результат запроса подтверждения; более старые записи удаляются.</summary>
 private static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(30);
 /// <summary>Состояние одного запроса подтверждения: текущий результат и время создания.</summary>
 private sealed class RequestState { public volatile string Result=c.mj.eew(); public readonly DateTime CreatedUtc=DateTime.UtcNow; }
 /// <summary>Состояния запросов по их <c>requestId</c>.</summary>
 private readonly ConcurrentDictionary<string,RequestState> _requests=new ConcurrentDictionary<string,RequestState>();
 private readonly object _sync=new object();
 public LkKeySyncListener(ILkKeySyncHandler handler, ILogger<LkKeySyncListener> logger)
 { _handler=handler; _logger=logger; }
 public LkKeySyncListenerStatus Status { get { lock(_sync) return _status; } }
 public void Start()
 {
  CancellationToken token;
  lock(_sync)
  {
   // A second Start while running does nothing, so only one RunAsync loop exists per start.
   if(_cts!=null) return;
   _cts=new CancellationTokenSource();
   token=_cts.Token;
  }
  _loopTask=Task.Run(() => RunAsync(token),CancellationToken.None);
 }
 public void Stop()
 {
  CancellationTokenSource? cts; HttpListener? listener;
  // Reads and clears both fields under the lock, then cancels outside it, so a concurrent Start
  // sees a stopped state at once.
  lock(_sync){ cts=_cts; listener=_listener; _cts=null; _listener=null; }
  if(cts==null) return;
  cts.Cancel();
  // Closing the listener makes a pending GetContextAsync throw, and the cancelled token turns that
  // into a clean break in AcceptLoopAsync.
  try { listener?.Close(); } catch {}
  cts.Dispose();
  SetStatus(LkKeySyncListenerStatus.Idle);
  _logger.LogInformation(c.mj.eej());
 }
 public void Dispose() => Stop();
 private async Task RunAsync(CancellationToken token)
 {
  string prefix=c.mj.ejn()+c.mj.ejo()+c.mj.dux()+8765+c.mj.ejp();
  while(!token.IsCancellationRequested)
  {
   var listener=TryStartListener(prefix);
   if(listener==null)
   {
    // If the port cannot be taken, waits the d.gt.bul interval and retries, and Stop during the
    // wait ends the loop.
    try { await Task.Delay(d.gt.bul,token); } catch(OperationCanceledException) { break; }
    continue;
   }
   // Rechecks cancellation under the lock, so a listener started just after Stop is closed here
   // and never published.
   lock(_sync){ if(token.IsCancellationRequested){ listener.Close(); break; } _listener=listener; }
   SetStatus(LkKeySyncListenerStatus.Listening);
   _logger.LogInformation(c.mj.fcj(),prefix);
   await AcceptLoopAsync(listener,token);
   // Clears the field only if Stop has not already cleared or replaced it, and the outer loop then
   // starts a new listener if not cancelled.
   lock(_sync){ if(ReferenceEquals(_listener,listener)) _listener=null; }
  }
 }
 private HttpListener? TryStartListener(string prefix)
 {
  try
  {
   var listener=new HttpListener();
   listener.Prefixes.Add(prefix);
   listener.Start();
   return listener;
  }
  catch(HttpListenerException ex)
  {
   // Порт занят или нет прав — предупреждаем один раз, дальше пишем в debug и повторяем попытку позже.
   if(Status!=LkKeySyncListenerStatus.Error) _logger.LogWarning(c.mj.eek(),8765,ex.ErrorCode,(int)d.gt.bul.TotalSeconds);
   else _logger.LogDebug(c.mj.eel(),8765);
   SetStatus(LkKeySyncListenerStatus.Error);
   return null;
  }
 }
 private async Task AcceptLoopAsync(HttpListener listener, CancellationToken token)
 {
  while(!token.IsCancellationRequested)
  {
   HttpListenerContext context;
   // A failure caused by cancellation or Stop ends quietly, and any other failure closes the
   // listener so RunAsync can start a new one.
   try { context=await listener.GetContextAsync(); }
   catch when(token.IsCancellationRequested){ break; }
   catch(Exception ex)
   {
    _logger.LogWarning(ex,c.mj.fcf());
    try { listener.Close(); } catch {}
    break;
   }
   // Requests are handled one after another on this loop; HandleRequest must stay quick, so the
   // key handler runs on a separate task.
   try { HandleRequest(context); }
   catch(Exception ex)
   {
    _logger.LogError(ex,c.mj.fcg());
    WriteError(context.Response,500,c.mj.fch(),c.mj.fci());
   }
  }
 }
 private void HandleRequest(HttpListenerContext context)
 {
  var request=context.Request;
  string path=request.Url?.AbsolutePath??string.Empty;
  // Only one HTTP method is served, and any other gets the same 404 as an unknown path.
  if(!string.Equals(request.HttpMethod,c.mj.eem(),StringComparison.OrdinalIgnoreCase)) { WriteError(context.Response,404,c.mj.een(),c.mj.een()); return; }
  if(string.Equals(path,c.mj.eeo(),StringComparison.OrdinalIgnoreCase)) { WriteHtml(context.Response,c.mj.eep()); return; }
  if(string.Equals(path,c.mj.eeq(),StringComparison.OrdinalIgnoreCase)) { HandleConfirm(context); return; }
  if(string.Equals(path,c.mj.eer(),StringComparison.OrdinalIgnoreCase)) { HandleStatus(context); return; }
  WriteError(context.Response,404,c.mj.een(),c.mj.een());
 }
 private void HandleConfirm(HttpListenerContext context)
 {
  var response=context.Response;
  // Pruning happens only here, on each confirm request, and not on status polls.
  PruneExpired();
  string? requestId = context.Request.QueryString[c.mj.ees()];
  if(string.IsNullOrWhiteSpace(requestId) || requestId.Length>128)
  {
   _logger.LogWarning(c.mj.eet());
   WriteStatusJson(response,c.mj.eeu());
   return;
  }
  // Повторный запрос с тем же requestId получает уже известный результат.
  if(_requests.TryGetValue(requestId,out var existing)) { WriteStatusJson(response,existing.Result); return; }
  var payload=ParsePayload(context.Request);
  if(payload==null) { WriteStatusJson(response,c.mj.eeu()); return; }
  var state = new RequestState();
  // If another entry for this requestId was added since the lookup, its result is reported and
  // this payload is dropped.
  if(!_requests.TryAdd(requestId,state)) { WriteStatusJson(response,(_requests.TryGetValue(requestId,out var other) ? other.Result : c.mj.eeu())); return; }
  // Masking keeps the first four characters, so "ABCDEFGH" is logged as "ABCD" plus the suffix;
  // keys of four characters or fewer are logged as they are.
  string maskedKey = payload.ApiKey.Length>4 ? payload.ApiKey.Substring(0,4)+c.mj.ebr() : payload.ApiKey;
  _logger.LogInformation(c.mj.eev(),payload.ExchangeId,maskedKey,requestId);
  // Обработчик вызывается в фоне, чтобы не блокировать слушатель; страница узнаёт результат опросом.
  _=Task.Run(async() =>
  {
   try
   {
    var outcome=await _handler.HandleAsync(payload);
    // Result is volatile, so a later status poll on another thread sees this write.
    state.Result=ToStatusString(outcome);
    _logger.LogInformation(c.mj.fmq(),payload.ExchangeId,requestId,outcome,state.Result);
   }
   catch(Exception ex)
   {
    state.Result=c.mj.eeu();
    _logger.LogError(ex,c.mj.fmr(),payload.ExchangeId,requestId);
   }
  });
  // Replies at once with the same value RequestState starts with, and polls see that value until
  // the handler finishes.
  WriteStatusJson(response,c.mj.eew());
 }
 /// <summary>Опрос статуса по <c>requestId</c>; для неизвестного запроса возвращается статус отказа.</summary>
 private void HandleStatus(HttpListenerContext context)
 {
  string? requestId = context.Request.QueryString[c.mj.ees()];
  string result;
  // A blank, unknown or pruned requestId all give the same status string as an invalid confirm
  // request.
  if(!string.IsNullOrWhiteSpace(requestId) && _requests.TryGetValue(requestId,out var state)) result=state.Result;
  else result=c.mj.eeu();
  WriteStatusJson(context.Response,result);
 }
 private LkKeySyncPayload? ParsePayload(HttpListenerRequest request)
 {
  string? version=request.QueryString[c.mj.eex()];
  string? algorithm=request.QueryString[c.mj.eey()];
  // Query-string decoding turns '+' into a space, so FixBase64 puts the '+' back before Base64
  // decoding.
  string? nonce=FixBase64(request.QueryString[c.mj.eez()]);
  string? cipherText=FixBase64(request.QueryString[c.mj.efa()]);
  string? tag=FixBase64(request.QueryString[c.mj.efb()]);
  // The version must match exactly (ordinal, case-sensitive), while the algorithm is compared
  // ignoring case.
  if(version!=c.mj.efc()||!string.Equals(algorithm,c.mj.efd(),StringComparison.OrdinalIgnoreCase))
  { _logger.LogWarning(c.mj.efe(),version,algorithm); return null; }
  if(string.IsNullOrEmpty(nonce)||string.IsNullOrEmpty(cipherText)||string.IsNullOrEmpty(tag)) { _logger.LogWarning(c.mj.eff()); return null; }
  var key=Decrypt(nonce,cipherText,tag);
  if(key==null) return null;
  if(string.IsNullOrEmpty(key.Exchange) || !ExchangeIds.TryGetValue(key.Exchange,out var exchangeId)) { _logger.LogWarning(c.mj.efg(),key.Exchange); return null; }
  if(string.IsNullOrWhiteSpace(key.ApiKey) || string.IsNullOrWhiteSpace(key.Secret)) { _logger.LogWarning(c.mj.efh(),exchangeId); return null; }
  // A passphrase is required only for the exchange that maps to c.mj.dtv().
  if(string.Equals(exchangeId,c.mj.dtv(),StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(key.Passphrase)) { _logger.LogWarning(c.mj.efi()); return null; }
  // Ts is in Unix milliseconds. A key stamped 90 seconds ago gives an age of 90000, accepted if
  // d.gt.bum is at least that, and logged as 1.5 minutes. Negative ages allow clock skew up to
  // d.gt.bun.
  long age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-key.Ts;
  if(age<-(long)d.gt.bun.TotalMilliseconds || age>(long)d.gt.bum.TotalMilliseconds) { _logger.LogWarning(c.mj.efj(),exchangeId,age/60000.0); return null; }
  // All fields are trimmed, and a whitespace-only passphrase becomes null.
  return new LkKeySyncPayload { ExchangeId=exchangeId, ApiKey=key.ApiKey.Trim(), Secret=key.Secret.Trim(), Passphrase=string.IsNullOrWhiteSpace(key.Passphrase)?null:key.Passphrase.Trim(), Ts=key.Ts };
 }
 /// <summary>
 /// Any outcome other than Saved or Rejected maps to the same status string used for invalid input.
 /// </summary>
 private static string ToStatusString(LkKeySyncOutcome outcome)=> outcome switch { LkKeySyncOutcome.Saved=>c.mj.efk(), LkKeySyncOutcome.Rejected=>c.mj.efl(), _=>c.mj.eeu() };
 /// <summary>Удаляет записи запросов старше срока хранения.</summary>
 private void PruneExpired()
 {
  var threshold=DateTime.UtcNow-RequestLifetime;
  // ConcurrentDictionary allows removal during enumeration. With a 30-minute lifetime, an entry
  // created 31 minutes ago is removed and one from 29 minutes ago is kept.
  foreach(var entry in _requests)
  { if(entry.Value.CreatedUtc<threshold) _requests.TryRemove(entry.Key,out _); }
 }
 private SyncKeyData? Decrypt(string nonceBase64,string cipherBase64,string tagBase64)
 {
  byte[]? key=null;
  try
  {
   byte[] nonce=Convert.FromBase64String(nonceBase64),cipher=Convert.FromBase64String(cipherBase64),tag=Convert.FromBase64String(tagBase64);
   // The key bytes are wiped in finally whether decryption succeeds or fails.
   key=d.gt.buq();
   // GCM does not pad, so the plaintext is exactly as long as the ciphertext.
   byte[] plain=new byte[cipher.Length];
   // The tag size is fixed at 16 bytes, so a tag of any other length is rejected.
   using var aes=new AesGcm(key,16);
   // A wrong key, nonce or tag makes Decrypt throw CryptographicException, and ParsePayload then
   // receives null.
   aes.Decrypt(nonce,cipher,tag,plain);
   // A JSON null body deserializes to null, which ParsePayload also treats as a rejection.
   return JsonSerializer.Deserialize<SyncKeyData>(plain);
  }
  catch(FormatException fe) { _logger.LogWarning(fe,c.mj.efm()); return null; }
  catch(CryptographicException) { _logger.LogWarning(c.mj.efn()); return null; }
  catch(Exception ex) when(ex is JsonException||ex is ArgumentException) { _logger.LogWarning(ex,c.mj.efo()); return null; }
  finally { if(key!=null) Array.Clear(key); }
 }
 private static string? FixBase64(string? value)=>value?.Replace(' ', '+');
 private void WriteError(HttpListenerResponse response,int statusCode,string title,string message)
 {
  // Title and message are HTML-encoded before they are placed between the fixed page fragments.
  string html=c.mj.efp()+WebUtility.HtmlEncode(title)+c.mj.efq()+WebUtility.HtmlEncode(message)+c.mj.efr();
  Write(response,statusCode,c.mj.efs(),html);
 }
 private void WriteHtml(HttpListenerResponse response,string html)
 { Write(response,200,c.mj.efs(),html); }
 private void WriteStatusJson(HttpListenerResponse response,string status)
 { Write(response,200,c.mj.eft(),c.mj.efu()+status+c.mj.edp()); }
 private void Write(HttpListenerResponse response,int statusCode,string contentType,string body)
 {
  try
  {
   byte[] bytes=Encoding.UTF8.GetBytes(body);
   response.StatusCode=statusCode;
   response.ContentType=contentType;
   response.Headers[c.mj.efv()]=c.mj.efw();
   // ContentLength64 is set to the UTF-8 byte count before writing, and the response is closed in
   // finally even if writing fails.
   response.ContentLength64=bytes.Length;
   response.OutputStream.Write(bytes,0,bytes.Length);
  }
  catch(Exception ex) { _logger.LogDebug(ex,c.mj.efx()); }
  finally { try { response.Close(); } catch {} }
 }
 private void SetStatus(LkKeySyncListenerStatus status)
 {
  // The status is compared and assigned under the lock, and subscribers are notified outside it,
  // only on a real change, on the caller's thread.
  lock(_sync){ if(_status==status) return; _status=status; }
  _statusChanged?.Invoke(status);
 }
 /// <summary>Расшифрованные данные ключа со страницы.</summary>
 private sealed class SyncKeyData
 {
  [JsonPropertyName("exchange")]
  public string? Exchange { get; set; }
  [JsonPropertyName("apiKey")]
  public string? ApiKey { get; set; }
  [JsonPropertyName("secret")]
  public string? Secret { get; set; }
  [JsonPropertyName("passphrase")]
  public string? Passphrase { get; set; }
  [JsonPropertyName("ts")]
  [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
  public long Ts { get; set; }
 }
}
