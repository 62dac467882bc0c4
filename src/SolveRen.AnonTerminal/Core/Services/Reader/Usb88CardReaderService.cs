/*
 * Drives a serial card reader in one of two modes and raises CardRead for each accepted card
 * number. On connect the port is opened, and the mode is chosen by the configured model or else by
 * a probe query. In active mode a timer polls the reader every 200 ms; in passive mode
 * DataReceived reads incoming text and rebuilds lines in _passiveBuffer. Port I/O, opening and
 * closing happen under _serialLock, repeats of one card within two seconds are dropped under
 * _cardLock, and I/O errors or a closed port seen by the 5-second monitor start a background
 * reconnect loop. DisconnectAsync sets _isStopping, which the timers, the data handler and that
 * loop check before acting.
 */
using System; using System.IO; using System.IO.Ports; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Collections.Generic; using Serilog; using SolveRen.AnonTerminal.Core.Interfaces; using SolveRen.AnonTerminal.Shared.Models; namespace SolveRen.AnonTerminal.Core.Services.Reader { public class Usb88CardReaderService : ICardReaderService, IAsyncDisposable { private readonly ILogger _logger=Log.ForContext<Usb88CardReaderService>(); private readonly ReaderDeviceV3 _device; private SerialPort? _serialPort; private Timer? _queryTimer; private Timer? _monitorTimer; private volatile bool _isConnected; private volatile bool _isStopping; private string _lastCardNo=""; private DateTime _lastReadTime=DateTime.MinValue; private bool _isActiveQuery; private readonly object _serialLock=new(); private readonly object _cardLock=new(); private int _queryRunning; private int _reconnectRunning; private static readonly byte[] QueryCommand={0x02,0xFF,0x96,0x04,0x0B,0x36,0x34,0x03}; private static readonly byte[] OkResponse={(byte)'O',(byte)'K'}; private readonly StringBuilder _passiveBuffer=new(); public event EventHandler<CardReadEventArgs>? CardRead; public event Action<string>? ConnectionStateChanged; public bool IsConnected=>_isConnected; public string DeviceId=>_device.GuidId?.ToString()??_device.Id.ToString(); public string DeviceName=>_device.CihazTanimi??"USB88 Okuyucu"; public Usb88CardReaderService(ReaderDeviceV3 device){_device=device; _isActiveQuery=IsActiveQueryModel(_device.CihazModel);} public Task ConnectAsync(CancellationToken ct=default){_isStopping=false;return ConnectInternalAsync(true,ct);}
 /// <summary>
 /// Runs synchronously. An already open port returns at once; otherwise any old poll timer and port
 /// are torn down first. An empty port name is logged and returns without scheduling a reconnect.
 /// </summary>
 private Task ConnectInternalAsync(bool scheduleReconnectOnFailure,CancellationToken ct=default){ if(ct.IsCancellationRequested)return Task.FromCanceled(ct); var port=_device.BaglantiPort; if(string.IsNullOrWhiteSpace(port)){_logger.Warning("{Name}: Port adı boş olduğu için bağlantı kurulmadı",DeviceName);return Task.CompletedTask;} try{ SerialPort serialPort; lock(_serialLock){ if(_serialPort?.IsOpen==true) return Task.CompletedTask; } StopQueryTimer(); ClosePort();
// An unset baud rate falls back to 115200. The 200 ms read and write timeouts limit how long a
// stuck port can hold _serialLock.
serialPort=new SerialPort {PortName=port,BaudRate=_device.Baudrate ?? 115200,Parity=Parity.None,DataBits=8,StopBits=StopBits.One,Handshake=Handshake.None,ReadTimeout=200,WriteTimeout=200,Encoding=Encoding.ASCII};
// The probe runs only when the model check is false, because || short-circuits. The handler is
// always removed before it is added, so a reopen never subscribes twice. In active mode it stays
// removed, so poll replies are read by QueryDevice and not taken by the handler.
lock(_serialLock){ _serialPort=serialPort; _serialPort.Open(); _isConnected=true; _isActiveQuery=IsActiveQueryModel(_device.CihazModel)||ProbeActiveQueryModeLocked(); if(_isActiveQuery){_serialPort.DataReceived-=OnDataReceived;} else {_serialPort.DataReceived-=OnDataReceived;_serialPort.DataReceived+=OnDataReceived;}
}
if(_isActiveQuery){StartQueryTimer();} else {StopQueryTimer();}
// The monitor timer is created once and only reset on later connects, so reconnects reuse it.
StartMonitorTimer();
_logger.Information("{Name}: Bağlandı — {Port} (mod: {Mode})",DeviceName,port,_isActiveQuery?"aktif sorgu":"pasif");
ConnectionStateChanged?.Invoke("Bağlı");
} catch(FileNotFoundException){ _logger.Warning("{Name}: Bağlantı başarısız — {Port} (Comport bulunamadı)",DeviceName,port); ClosePort(); if(scheduleReconnectOnFailure&&!_isStopping) _=TryReconnectAsync(); }
catch(UnauthorizedAccessException){ _logger.Warning("{Name}: Bağlantı başarısız — {Port} (Comport başka uygulamada açık)",DeviceName,port); ClosePort(); if(scheduleReconnectOnFailure&&!_isStopping) _=TryReconnectAsync(); }
catch(Exception ex){ _logger.Warning("{Name}: Bağlantı başarısız — {Port} ({Reason})",DeviceName,port,ex.Message); ClosePort(); if(scheduleReconnectOnFailure&&!_isStopping) _=TryReconnectAsync(); }
// Failures surface only through logs and the reconnect loop; the returned task is never faulted.
return Task.CompletedTask; }
 
 /// <summary>
 /// A null or different model gives false. The comparison trims and ignores case.
 /// </summary>
 private bool IsActiveQueryModel(string? model)=>string.Equals(model?.Trim(),"Firma1Sorgulu",StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Clears both buffers, sends one query and waits 300 ms while _serialLock is held. Any reply byte
 /// at all selects active mode, and its contents are only logged. No reply or any exception selects
 /// passive mode.
 /// </summary>
 private bool ProbeActiveQueryModeLocked(){ if(_serialPort==null||!_serialPort.IsOpen) return false; try{try{_serialPort.DiscardInBuffer();_serialPort.DiscardOutBuffer();}catch{} _serialPort.Write(QueryCommand,0,QueryCommand.Length); Thread.Sleep(300); var data=ReadExistingLocked(); if(data.Length==0){_logger.Information("{Name}: İlk sorgu yanıtı yok, pasif mod kabul edildi",DeviceName);return false;} var text=Encoding.ASCII.GetString(data).Trim(); var hex=BitConverter.ToString(data); _logger.Information("{Name}: İlk sorgu yanıtı alındı, sorgulu mod kabul edildi. Text: {Text}, Hex: {Hex}",DeviceName,text,hex); return true; } catch(Exception ex){_logger.Warning(ex,"{Name}: İlk sorgu testi sırasında hata oluştu, pasif mod kabul edildi",DeviceName);return false;} }
 /// <summary>
 /// StartQueryTimer disposes any earlier timer, so only one poll timer exists, and a zero due time
 /// polls at once. StopQueryTimer clears _queryRunning so that a stale value does not skip the next
 /// timer's first ticks.
 /// </summary>
 private void StartQueryTimer(){StopQueryTimer();_queryTimer=new Timer(_=>QueryDevice(),null,TimeSpan.Zero,TimeSpan.FromMilliseconds(200));} private void StopQueryTimer(){try{_queryTimer?.Dispose();}catch{} _queryTimer=null;Interlocked.Exchange(ref _queryRunning,0);} private void StartMonitorTimer(){if(_monitorTimer==null) _monitorTimer=new Timer(_=>MonitorConnection(),null,TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(5)); else _monitorTimer.Change(TimeSpan.FromSeconds(5),TimeSpan.FromSeconds(5));}
 /// <summary>
 /// Interlocked.Exchange on _queryRunning skips a tick while the previous one is still running. The
 /// reply is awaited for up to 120 ms and checked with the strict length rule, and "OK" is written
 /// only for an accepted card, still under the lock. ProcessCardData runs outside the lock, so
 /// CardRead handlers do not hold the port. A closed port, IOException, InvalidOperationException
 /// and UnauthorizedAccessException schedule a reconnect; other exceptions are only logged.
 /// </summary>
 private void QueryDevice(){if(_isStopping||!_isActiveQuery)return; if(Interlocked.Exchange(ref _queryRunning,1)==1)return; string? cardData=null; var needsReconnect=false; try{ lock(_serialLock){ if(_serialPort==null||!_serialPort.IsOpen){needsReconnect=true;return;} _serialPort.Write(QueryCommand,0,QueryCommand.Length); byte[] data=ReadAvailableWithTimeoutLocked(120,10); if(data.Length==0)return; string raw=Encoding.ASCII.GetString(data).Trim(); string normalized=NormalizeCardData(raw,true); if(string.IsNullOrWhiteSpace(normalized))return; _serialPort.Write(OkResponse,0,OkResponse.Length); cardData=normalized; } if(!string.IsNullOrWhiteSpace(cardData))ProcessCardData(cardData); } catch(IOException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Sorgu IO hatası, yeniden bağlanacak",DeviceName);} catch(InvalidOperationException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Sorgu port hatası, yeniden bağlanacak",DeviceName);} catch(UnauthorizedAccessException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Sorgu erişim hatası, yeniden bağlanacak",DeviceName);} catch(Exception ex){_logger.Warning(ex,"{Name}: Sorgu hatası",DeviceName);} finally{Interlocked.Exchange(ref _queryRunning,0); if(needsReconnect&&!_isStopping)_=TryReconnectAsync();} }
 /// <summary>
 /// The 20 ms pause lets more of a burst arrive before reading. Text without a line break waits up
 /// to 120 ms for more (up to the buffer's 64 characters), as a query reply does, so a card cut
 /// before its line break is read whole.
 /// Each extracted card gets its own "OK".
 /// </summary>
 private void OnDataReceived(object sender,SerialDataReceivedEventArgs e){if(_isStopping)return; var cards=new List<string>(); var needsReconnect=false; try{ lock(_serialLock){ if(_serialPort==null||!_serialPort.IsOpen){needsReconnect=true;return;} Thread.Sleep(20); var data=ReadExistingLocked(); if(data.Length==0)return; var chunk=Encoding.ASCII.GetString(data); while(chunk.Length<=64&&chunk.IndexOfAny(new[]{'\r','\n'})<0&&ReadAvailableWithTimeoutLocked(120,10) is {Length:>0} more)chunk+=Encoding.ASCII.GetString(more); var extracted=ExtractPassiveCardsLocked(chunk); foreach(var card in extracted){if(string.IsNullOrWhiteSpace(card))continue;_serialPort.Write(OkResponse,0,OkResponse.Length);cards.Add(card);} } foreach(var c in cards)ProcessCardData(c); } catch(IOException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Pasif veri okuma IO hatası, yeniden bağlanacak",DeviceName);} catch(InvalidOperationException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Pasif veri okuma port hatası, yeniden bağlanacak",DeviceName);} catch(UnauthorizedAccessException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Pasif veri okuma erişim hatası, yeniden bağlanacak",DeviceName);} catch(Exception ex){_logger.Warning(ex,"{Name}: Pasif veri okuma hatası",DeviceName);} finally{if(needsReconnect&&!_isStopping)_=TryReconnectAsync();} }
 /// <summary>
 /// Text up to the last line break yields complete cards, and a trailing fragment stays in the
 /// buffer. Example: an empty buffer plus "1234567\r89" splits into "1234567" and "89"; "1234567"
 /// is returned and "89" waits for more. With no break at all, the buffer is taken as one card once
 /// it normalizes to at least five characters. It is discarded past 64 characters.
 /// </summary>
 private List<string> ExtractPassiveCardsLocked(string chunk){ var result=new List<string>(); if(string.IsNullOrWhiteSpace(chunk))return result; _passiveBuffer.Append(chunk); var content=_passiveBuffer.ToString(); if(content.Contains('\r')||content.Contains('\n')){ var last=content.EndsWith('\r')||content.EndsWith('\n'); var parts=content.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries); var count=last?parts.Length:Math.Max(0,parts.Length-1); for(int i=0;i<count;i++){ var c=NormalizeCardData(parts[i],false); if(!string.IsNullOrWhiteSpace(c))result.Add(c); } _passiveBuffer.Clear(); if(!last&&parts.Length>0)_passiveBuffer.Append(parts[^1]); return result; } var normalized=NormalizeCardData(content,false); if(!string.IsNullOrWhiteSpace(normalized)&&normalized.Length>=5){result.Add(normalized);_passiveBuffer.Clear();} if(_passiveBuffer.Length>64)_passiveBuffer.Clear(); return result; }
 /// <summary>
 /// Reads only what BytesToRead reports now, so it never waits on ReadTimeout. The array is trimmed
 /// if Read returns fewer bytes.
 /// </summary>
 private byte[] ReadExistingLocked(){ if(_serialPort==null||!_serialPort.IsOpen)return Array.Empty<byte>(); var size=_serialPort.BytesToRead; if(size<=0)return Array.Empty<byte>(); var buffer=new byte[size]; var read=_serialPort.Read(buffer,0,buffer.Length); return read==buffer.Length?buffer:buffer[..read]; }
 /// <summary>
 /// Polls every 5 ms until timeoutMs passes. On the first byte it waits settleMs so the rest of the
 /// reply can arrive, then reads everything present. With 120 and 10, a byte at 40 ms is read at
 /// about 50 ms, and silence returns empty at 120 ms. A closed port also returns empty.
 /// </summary>
 private byte[] ReadAvailableWithTimeoutLocked(int timeoutMs,int settleMs){ if(_serialPort==null||!_serialPort.IsOpen)return Array.Empty<byte>(); long start=Environment.TickCount64; while(Environment.TickCount64-start<timeoutMs){ if(_serialPort==null||!_serialPort.IsOpen)return Array.Empty<byte>(); if(_serialPort.BytesToRead>0){ if(settleMs>0)Thread.Sleep(settleMs); return ReadExistingLocked(); } Thread.Sleep(5);} return Array.Empty<byte>(); }
 /// <summary>
 /// "B2\rB2" is removed before "B2\r"; in the other order the pair would leave a stray "B2". Any
 /// text containing ERR is rejected. The strict rule keeps lengths 6 to 8, so "12345" fails in
 /// active mode but passes the passive rule of 5 to 32.
 /// </summary>
 private string NormalizeCardData(string raw,bool strictUsb88Length){if(string.IsNullOrWhiteSpace(raw))return""; var clean=raw.Replace("\0","").Replace("B2\rB2","").Replace("B2\r","").Replace(" ","").Trim(); clean=clean.Trim('\r','\n','\t'); if(string.IsNullOrWhiteSpace(clean))return""; if(clean.Contains("ERR",StringComparison.OrdinalIgnoreCase))return""; if(strictUsb88Length){if(clean.Length<=5||clean.Length>=9)return"";} else {if(clean.Length<5||clean.Length>32)return"";} return clean;}
 /// <summary>
 /// The same number read again within 2 seconds of the last accepted read is dropped, while a
 /// different number always passes and becomes the new reference. The check and update share
 /// _cardLock so the poll timer and data handler cannot both publish one card; the event is raised
 /// after the lock is released.
 /// </summary>
 private void ProcessCardData(string cardNumber){if(string.IsNullOrWhiteSpace(cardNumber))return; var shouldPublish=false; lock(_cardLock){ if(_lastCardNo==cardNumber && (DateTime.Now-_lastReadTime).TotalSeconds<2){return;} _lastCardNo=cardNumber; _lastReadTime=DateTime.Now; shouldPublish=true;} if(!shouldPublish)return; _logger.Debug("{Name}: Kart okundu — {CardNumber}",DeviceName,cardNumber); CardRead?.Invoke(this,new CardReadEventArgs{CardNumber=cardNumber,ReaderType="Kart",PortName=_serialPort?.PortName,DeviceId=DeviceId});}
 /// <summary>
 /// Detects only a port that is null or closed; an open port that stops answering is not caught
 /// here.
 /// </summary>
 private void MonitorConnection(){ if(_isStopping)return; if(_serialPort==null||!_serialPort.IsOpen){_isConnected=false;_=TryReconnectAsync();} }
 /// <summary>
 /// Only one reconnect loop runs at a time, guarded by _reconnectRunning. Each attempt passes
 /// false, so a failed attempt does not start another loop. The loop retries every second until it
 /// connects or stops; a DisconnectAsync that comes during an attempt is run again after it, so
 /// the port and timers that attempt opened are closed.
 /// </summary>
 private async Task TryReconnectAsync(){ if(_isStopping)return; if(Interlocked.Exchange(ref _reconnectRunning,1)==1)return; try{ _isConnected=false; ConnectionStateChanged?.Invoke("Yeniden bağlanıyor"); StopQueryTimer(); ClosePort(); while(!_isStopping && !_isConnected){ await Task.Delay(1000); if(_isStopping)break; await ConnectInternalAsync(false); if(_isStopping){await DisconnectAsync();break;} if(!_isConnected) _logger.Debug("{Name}: Yeniden bağlanma denemesi başarısız, tekrar denenecek",DeviceName); } } finally { Interlocked.Exchange(ref _reconnectRunning,0); } }
 /// <summary>
 /// Writes a fixed two-byte command under the port lock. A closed port sends nothing, and errors
 /// follow the same reconnect rule as polling.
 /// </summary>
 public Task DoorOpenAndCloseAsync(int ms=0,byte doorId=0){ var needsReconnect=false; try{ lock(_serialLock){ if(_serialPort==null||!_serialPort.IsOpen)return Task.CompletedTask; byte[] cmd={0x52,0xC8}; _serialPort.Write(cmd,0,cmd.Length); } } catch(IOException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Kapı açma IO hatası",DeviceName);} catch(InvalidOperationException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Kapı açma port hatası",DeviceName);} catch(UnauthorizedAccessException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Kapı açma erişim hatası",DeviceName);} catch(Exception ex){_logger.Warning(ex,"{Name}: Kapı açma hatası",DeviceName);} finally{ if(needsReconnect&&!_isStopping) _=TryReconnectAsync(); } return Task.CompletedTask; }
 /// <summary>
 /// Writes one fixed sequence whose last eight bytes equal QueryCommand, under the port lock. A
 /// closed port sends nothing.
 /// </summary>
 public Task PlaySoundAsync(byte count=1){ var needsReconnect=false; try{ lock(_serialLock){ if(_serialPort==null||!_serialPort.IsOpen)return Task.CompletedTask; byte[] cmd={0x02,0xFF,0x96,0x05,0x11,0x2B,0x35,0x34,0x03,0x02,0xFF,0x96,0x04,0x0B,0x36,0x34,0x03}; _serialPort.Write(cmd,0,cmd.Length); } } catch(IOException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Ses çalma IO hatası",DeviceName);} catch(InvalidOperationException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Ses çalma port hatası",DeviceName);} catch(UnauthorizedAccessException ex){needsReconnect=true;_logger.Warning(ex,"{Name}: Ses çalma erişim hatası",DeviceName);} catch(Exception ex){_logger.Warning(ex,"{Name}: Ses çalma hatası",DeviceName);} finally{ if(needsReconnect&&!_isStopping) _=TryReconnectAsync(); } return Task.CompletedTask; }
 /// <summary>
 /// _isStopping is set first so running callbacks and the reconnect loop exit; only ConnectAsync
 /// clears it again. The monitor timer is disposed only here.
 /// </summary>
 public Task DisconnectAsync(){_isStopping=true;StopQueryTimer(); try{_monitorTimer?.Dispose();}catch{} _monitorTimer=null; ClosePort();_isConnected=false; ConnectionStateChanged?.Invoke("Bağlantı kesildi");return Task.CompletedTask;}
 /// <summary>
 /// Each step has its own try, so a failing unsubscribe or close still leads to dispose and a null
 /// field. The passive buffer is cleared so text from the old connection never joins new data.
 /// Taking _serialLock makes this wait for a running poll or handler.
 /// </summary>
 private void ClosePort(){lock(_serialLock){if(_serialPort==null)return;try{_serialPort.DataReceived-=OnDataReceived;}catch{} try{if(_serialPort.IsOpen)_serialPort.Close();}catch{} try{_serialPort.Dispose();}catch{} _serialPort=null; _passiveBuffer.Clear();}}
 public async ValueTask DisposeAsync(){await DisconnectAsync();GC.SuppressFinalize(this);}
 }
}
