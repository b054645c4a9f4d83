/*
 * Runs a push-to-talk voice session over Linux audio streams: the constructor starts five
 * background loops that share state guarded by _stateSync. Every 10 ms the input poll asks the
 * router which net is selected and whether talk is pressed, and lets the gate decide whether to
 * transmit. The audio pump fills playback from the mixer, gathers 320-sample capture frames, and
 * encodes them into a bounded queue that the send loop drains to the client. The receive loop
 * feeds incoming frames to the mixer unless deafened, and the health loop flags stalled devices.
 * StopAsync ends the loops in order so a power-off cue can still play.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using ZenlaTec.Audio;
using ZenlaTec.Core;
namespace ZenlaTec.Native;
public sealed class AudioSession : IAsyncDisposable {
    readonly RadioMixer _mixer=new();
    readonly VoiceClient _client;
    readonly RadioEncoder _encoder=new();
    readonly RadioPowerSounds _powerSounds=new();
    readonly TransmitGate _gate=new();
    /// <summary>
    /// _stateSync guards session state and _captureSync guards the streams and capture buffer;
    /// where both are held, _captureSync is taken first, so never take it while holding _stateSync.
    /// </summary>
    readonly object _stateSync=new(),_captureSync=new();
    /// <summary>
    /// _audioStop is separate from _stop so the audio pump keeps running after the other loops end,
    /// letting StopAsync play the power-off cue.
    /// </summary>
    readonly CancellationTokenSource _stop=new(),_audioStop=new();
    readonly SemaphoreSlim _devices=new(1);
    /// <summary>
    /// Holds (net, Opus bytes, tick time); with capacity 4 and DropOldest, a slow sender loses old
    /// frames instead of blocking the audio pump.
    /// </summary>
    readonly Channel<(Guid,byte[],long)> _outgoing=Channel.CreateBounded<(Guid,byte[],long)>(new BoundedChannelOptions(4){FullMode=BoundedChannelFullMode.DropOldest,SingleReader=true});
    readonly float[] _playbackPcm=new float[640];
    /// <summary>
    /// One capture frame; _pcmCount tracks how much of it earlier reads have filled.
    /// </summary>
    readonly float[] _pcm=new float[320];
    readonly ControlRouter _router=new();
    AudioSettings _settings;
    Task _shortcutSetupTask=Task.CompletedTask;
    LinuxAudioStream? _capture,_output;
    readonly Task _audio;
    /// <summary>
    /// _lastCapture is the tick of the last successful capture read and drives the 2000 ms stall
    /// checks; _disposeStarted turns 0 to 1 only once.
    /// </summary>
    long _lastCapture;int _pcmCount,_disposeStarted;
    public event Action<EngineState>? Changed;public event Action<Guid,Guid,Guid,float>? Receiving;
    public event Action<float,float>? Levels;
    /// <summary>
    /// The volatile flags are read outside locks by the pump and health loops.
    /// </summary>
    Guid? _transmitNet;bool _muted,_deafened,_transmitting,_inputCapture;volatile bool _healthy,_stoppingDevices;
    /// <summary>
    /// Both are TickCount64 deadlines; a deadline in the past means inactive.
    /// </summary>
    long _manualPttUntil,_busyUntil;float _inputPeak;
    readonly Task _receive,_send,_input,_health;
    public AudioSession(VoiceClient client,AudioSettings settings){
        _client=client;
        // Compute defaults without mutating the caller's settings object
        _settings=settings with{Binding=settings.Binding??new InputBinding(32,true,true,false),Processing=settings.Processing??new RadioProcessing(true,"auto")};
        // Keyboard setup runs in the background; StopAsync awaits this task.
        RadioControls.Validate(_settings);_shortcutSetupTask=LinuxKeyboard.ConfigureAsync(_settings,_stop.Token);
        _mixer.SetProcessing(_settings.Processing);
        _settings=_settings with{Cues=_settings.Cues??new RadioCueSettings(true,true,"relay")};_mixer.SetCues(_settings.Cues);_mixer.SetNets(client.State.Nets);
        // Defaults to the first transmit-capable net with scope "tenant", or none.
        _transmitNet=client.State.Nets.FirstOrDefault(n=>n.CanTransmit && n.Scope=="tenant")?.Id;
        _mixer.Receiving+=(org,profile,net,peak)=>Receiving?.Invoke(org,profile,net,peak);
        _client.StateChanged+=UpdateNets;
        // The loops start before the constructor returns, so every field they read must already be
        // assigned above.
        _audio=PumpAudioAsync();_receive=ReceiveAsync();_send=SendAsync();_input=PollInputAsync();_health=HealthAsync();
    }
    /// <summary>
    /// Health reports "ready" or "device-unavailable"; the busy flag stays true until 400 ms after
    /// the server flagged the selected net.
    /// </summary>
    public EngineState Snapshot(){lock(_stateSync)return new(_client.Connected,_client.Transport,_client.State.SessionId,_client.State.ExpiresAt,
        _client.State.Nets,_client.State.Peers,_transmitNet,_transmitting,_muted,_deafened,_inputPeak,_mixer.Peak,_healthy?"ready":"device-unavailable",
        _settings,_mixer.Settings(),_busyUntil>Environment.TickCount64,_router.Conflicted,_client.RoundTripMs,_client.LateFrames,
        _mixer.PriorityNet,_mixer.MutedSpeakers(),_client.FrequencyKeyNetId);}
    public static DeviceChoice[] Devices()=>LinuxAudioDevices.Enumerate().Select(d=>d.Choice).ToArray();
    /// <summary>
    /// Called on client state changes: a busy flag on the selected net cuts transmission and blocks
    /// readiness for 400 ms, and losing transmit rights on it clears the selection.
    /// </summary>
    void UpdateNets(ServerControl state){
        _mixer.SetNets(state.Nets);
        lock(_stateSync){
            if(state.BusyNetId!=null && state.BusyNetId==_transmitNet){
                _busyUntil=Environment.TickCount64+400;
                _gate.Reset();_transmitting=false;_manualPttUntil=0;
            }
            if(_transmitNet is Guid net && !state.Nets.Any(n=>n.Id==net && n.CanTransmit)){_transmitNet=null;_gate.Reset();_transmitting=false;}}
        Changed?.Invoke(Snapshot());
    }
    /// <summary>
    /// Throws VoiceAuthException for nets without transmit rights; reselecting the current net
    /// returns without raising Changed.
    /// </summary>
    public void Select(Guid net){if(!_client.State.Nets.Any(n=>n.Id==net && n.CanTransmit))throw new VoiceAuthException();
        lock(_stateSync){if(_transmitting && _transmitNet!=net)throw new InvalidOperationException("Finish the transmission before selecting a channel.");if(_transmitNet==net)return;
        _transmitNet=net;_gate.Reset();_transmitting=false;_manualPttUntil=0;}
        Changed?.Invoke(Snapshot());}
    public void Mute(bool value){lock(_stateSync){_muted=value;_gate.Reset();_transmitting=false;}Changed?.Invoke(Snapshot());}
    public void Deafen(bool value){lock(_stateSync){_deafened=value;_gate.Reset();_transmitting=false;}_mixer.Clear();Changed?.Invoke(Snapshot());}
    /// <summary>
    /// A press lasts only 250 ms, so callers must repeat it; the input poll picks it up within one
    /// 10 ms tick.
    /// </summary>
    public void ManualPtt(bool pressed){lock(_stateSync)_manualPttUntil=pressed?Environment.TickCount64+250:0;}
    /// <summary>
    /// Setting _inputCapture makes the poll's ready check fail until InputCapture(false) clears it.
    /// </summary>
    public void PauseForScopeChange(){lock(_stateSync){if(_transmitting)throw new InvalidOperationException("Finish the transmission before changing channels.");
        _inputCapture=true;_gate.Reset();_manualPttUntil=0;_router.Reset();}}
    /// <summary>
    /// Returns true only when a net is selected, it is missing from the grants, and no pause is
    /// already active; the caller then owns resuming.
    /// </summary>
    public bool PauseForRevocation(Guid[] transmitGrants){lock(_stateSync){if(!(_transmitNet is Guid net && !transmitGrants.Contains(net) && !_inputCapture))return false;_inputCapture=true;_gate.Reset();_transmitting=false;
        _manualPttUntil=0;_router.Reset();return true;}}
    public void InputCapture(bool active){lock(_stateSync){_inputCapture=active;_gate.Reset();_transmitting=false;_manualPttUntil=0;_router.Reset();}}
    public void ApplyPreset(ReceivePreset preset){lock(_stateSync){_mixer.ApplyPreset(preset);_settings=_settings with{Processing=preset.Processing};_gate.Reset();_transmitting=false;_manualPttUntil=0;}
        Changed?.Invoke(Snapshot());}
    public void NetAudio(Guid net,NetAudio audio)=>_mixer.Configure(net,audio);
    public void MuteSpeaker(Guid orgId,Guid profileId,bool muted)=>_mixer.MuteSpeaker(orgId,profileId,muted);
    /// <summary>
    /// Input resumes in finally even if the client call fails; the mixer is cleared only on
    /// success.
    /// </summary>
    public async Task SetFrequencyKeyAsync(FrequencyKeySelection? selection,CancellationToken ct){PauseForScopeChange();try{await _client.SetFrequencyKeyAsync(selection?.NetId,selection?.Key,ct);_mixer.Clear();}finally{InputCapture(false);}}
    public Task<long> ProbeMediaAsync(CancellationToken ct)=>_client.ProbeMediaAsync(ct);
    public Task<long> ProbeAsync(CancellationToken ct)=>_client.ProbeAsync(ct);
    public Task<ChannelRoster> RosterAsync(Guid netId,string? query,int page,CancellationToken ct)=>_client.RosterAsync(netId,query,page,ct);
    public Task RenewAsync(string ticket,CancellationToken ct,MediaBundle? media=null)=>_client.RenewAsync(ticket,ct,media);
    /// <summary>
    /// Select can still throw VoiceAuthException after the server change; finally resumes input
    /// either way.
    /// </summary>
    public async Task SelectParticipantAsync(Guid? netId,string ticket,MediaBundle media,CancellationToken ct){PauseForScopeChange();try{await _client.SelectParticipantAsync(netId,ticket,media,ct);if(netId is Guid id)Select(id);}finally{InputCapture(false);}}
    /// <summary>
    /// Validation runs before any state changes, so invalid settings throw and leave the session as
    /// it was.
    /// </summary>
    public async Task ConfigureAsync(AudioSettings settings){
        settings=settings with{Binding=settings.Binding??new InputBinding(32,true,true,false),Processing=settings.Processing??new RadioProcessing(true,"auto")};
        settings.Binding.Validate();settings.Processing.Validate();
        settings=settings with{Cues=settings.Cues??new RadioCueSettings(true,true,"relay")};
        settings.Cues.Validate();
        RadioControls.Validate(settings);_shortcutSetupTask=LinuxKeyboard.ConfigureAsync(settings,_stop.Token);
        // Old and new device names are compared before _settings is replaced; devices restart only
        // on a change or when unhealthy.
        bool devices;lock(_stateSync){devices=_settings.InputDevice!=settings.InputDevice || _settings.OutputDevice!=settings.OutputDevice;
        _router.Reset();_gate.Reset();_transmitting=false;_manualPttUntil=0;_settings=settings;}
        if(!settings.PowerSounds)_mixer.CancelPowerCue();
        _mixer.SetProcessing(settings.Processing);
        _mixer.SetCues(settings.Cues);
        if(devices||!_healthy)await RestartDevicesAsync();
        Changed?.Invoke(Snapshot());
    }
    async Task PollInputAsync(){try{using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(10));long nextMeter=0;
        while(await timer.WaitForNextTickAsync(_stop.Token)){
            var changed=false;
            lock(_stateSync){
                var now=Environment.TickCount64;
                var oldTransmit=_transmitting;
                var oldScopeId=_transmitNet;
                var oldRouteConflict=_router.Conflicted;
                // Input counts as suppressed when disconnected or paused, and the router returns
                // the net, the press state and any mute or deafen toggles.
                var route=_router.Update(_settings,_client.State.Nets,_transmitNet,_transmitting,
                    _manualPttUntil>now,!_client.Connected||_inputCapture,now,
                    (binding,exact)=>binding.Pressed(exact),binding=>binding.Available());
                _transmitNet=route.NetId;
                if(route.ResetGate){_gate.Reset();_manualPttUntil=0;}
                if(route.ToggleMute)_muted=!_muted;
                if(route.ToggleDeafen){_deafened=!_deafened;_mixer.Clear();}
                // Transmission needs healthy devices, a connection, no mute, deafen, pause or key
                // conflict, the busy window passed, and a selected net.
                bool ready=_healthy && _client.Connected && !_muted && !_deafened && !_inputCapture &&
                    !_router.Conflicted && now>=_busyUntil && _transmitNet!=null;
                var transmit=_gate.Update(route.Pressed,ready,now);
                changed=transmit!=oldTransmit || _transmitNet!=oldScopeId ||
                    route.ToggleMute || route.ToggleDeafen || oldRouteConflict!=_router.Conflicted;
                _transmitting=transmit;
                // A start cue plays on the new net and an end cue on the net that was live before,
                // so switching from A to B while stopping cues A.
                var cueScope=transmit?_transmitNet:oldScopeId;
                if(transmit!=oldTransmit && !_deafened && !_muted && cueScope is Guid cueNet)_mixer.TransmitCue(cueNet,!transmit);
            }
            if(changed)Changed?.Invoke(Snapshot());
            // Levels fire about every 100 ms, outside the lock.
            if(Environment.TickCount64>=nextMeter){nextMeter=Environment.TickCount64+100;Levels?.Invoke(_inputPeak,_mixer.Peak);}}
        }catch(OperationCanceledException){}finally{lock(_stateSync){_transmitting=false;_gate.Reset();}}}
    async Task ReceiveAsync(){try{await foreach(var frame in _client.Frames.ReadAllAsync(_stop.Token)){
        // Frames arriving while deafened are dropped, not buffered.
        bool deafened;lock(_stateSync)deafened=_deafened;if(!deafened)_mixer.Add(frame);}}catch(OperationCanceledException){}
        finally{lock(_stateSync){_transmitting=false;_gate.Reset();}}}
    async Task SendAsync(){try{await foreach(var (net,opus,time) in _outgoing.Reader.ReadAllAsync(_stop.Token))await _client.SendOpusAsync(net,opus,time,_stop.Token);}catch(OperationCanceledException){}
        finally{lock(_stateSync){_transmitting=false;_gate.Reset();}}}
    async Task PumpAudioAsync(){try{using var timer=new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        while(await timer.WaitForNextTickAsync(_audioStop.Token)){
            try{lock(_captureSync){
            if(!_healthy || _output is null)continue;
            // Over 12800 queued bytes the playback backlog is dropped; the mixer then refills
            // until at least 5120 bytes are queued or it has nothing more.
            if(_output.QueuedBytes>50*256){_output.Clear();}
            while(_output.QueuedBytes<20*256){var n=_mixer.Read(_playbackPcm,0,_playbackPcm.Length);if(n==0)break;_output.Write(_playbackPcm.AsSpan(0,n));}
            // Capture opens lazily, only while CaptureWanted holds.
            if(_capture is null){if(!CaptureWanted())continue;string? input;lock(_stateSync)input=_settings.InputDevice;_capture=new LinuxAudioStream(input,true);_lastCapture=Environment.TickCount64;}
            // More than 12800 waiting bytes means the pump fell behind: the backlog, partial frame
            // and encoder state are dropped and a fault is flagged.
            if(_capture.AvailableBytes>50*256){_capture.Clear();_pcmCount=0;_encoder.Reset();DeviceFault();continue;}
            // Reads only when the rest of the frame can be filled, at 4 bytes per sample: with 100
            // samples held it waits for 880 bytes.
            while(_capture.AvailableBytes>=(_pcm.Length-_pcmCount)*4){
                var read=_capture.Read(_pcm.AsSpan(_pcmCount));if(read==0)break;_lastCapture=Environment.TickCount64;_pcmCount+=read;
                if(_pcmCount==_pcm.Length){_pcmCount=0;Guid? net;bool send;int gainPercent;
                    // The net and transmit flag are read together under the lock, so a frame never
                    // goes to a net it was not keyed for.
                    lock(_stateSync){net=_transmitNet;send=_transmitting;gainPercent=_settings.InputVolumePercent;}
                    _inputPeak=MicrophoneGain.Apply(_pcm,gainPercent);
                    // When not sending the encoder resets, so the next transmission starts fresh.
                    if(send && net is Guid scopeId)_outgoing.Writer.TryWrite((scopeId,_encoder.Encode(_pcm),Environment.TickCount64));else _encoder.Reset();}
            }
            // No capture data for 2000 ms counts as a device fault.
            if(Environment.TickCount64-_lastCapture>2000)DeviceFault();}
                }catch(InvalidOperationException){DeviceFault();}
        }
    }catch(OperationCanceledException){}finally{lock(_stateSync){_transmitting=false;_gate.Reset();}}}
    /// <summary>
    /// Capture is wanted only when neither muted nor deafened and some net allows transmit.
    /// </summary>
    bool CaptureWanted(){lock(_stateSync)return !(_muted || _deafened || !_client.State.Nets.Any(n=>n.CanTransmit));}
    /// <summary>
    /// Every 2 s a healthy session with capture wanted is faulted if a stream is missing or capture
    /// has stalled.
    /// </summary>
    async Task HealthAsync(){try{using var timer=new PeriodicTimer(TimeSpan.FromSeconds(2));while(await timer.WaitForNextTickAsync(_stop.Token))
        if(_healthy && CaptureWanted() && (_capture is null || _output is null || Environment.TickCount64-_lastCapture>2000))DeviceFault();}catch(OperationCanceledException){}}
    /// <summary>
    /// Ignored while devices are being stopped; it does not restart anything, and _healthy stays
    /// false until RestartDevicesAsync runs.
    /// </summary>
    void DeviceFault(){if(_stoppingDevices)return;lock(_stateSync){_healthy=false;_gate.Reset();_transmitting=false;}}
    /// <summary>
    /// The semaphore keeps restarts from overlapping; old streams are torn down before new ones
    /// open under _captureSync.
    /// </summary>
    async Task RestartDevicesAsync(){await _devices.WaitAsync(_stop.Token);try{StopDevices();AudioSettings s;lock(_stateSync)s=_settings;lock(_captureSync)
        {_output=new LinuxAudioStream(s.OutputDevice,false);if(CaptureWanted())_capture=new LinuxAudioStream(s.InputDevice,true);_lastCapture=Environment.TickCount64;
         // Cleared only once the new streams exist, so faults during setup are ignored.
         _stoppingDevices=false;
         lock(_stateSync){_gate.Reset();_healthy=true;}}
        lock(_stateSync){if(_client.Connected && _powerSounds.Ready(_settings.PowerSounds,_deafened))_mixer.PowerCue();}}
    catch{StopDevices();throw;}finally{_devices.Release();}}
    void StopDevices(){_stoppingDevices=true;lock(_stateSync){_healthy=false;_transmitting=false;_gate.Reset();}
        lock(_captureSync){_capture?.Dispose();_output?.Dispose();_capture=null;_output=null;_pcmCount=0;_inputPeak=0;_encoder.Reset();}}
    public ValueTask DisposeAsync()=>StopAsync(false);public ValueTask PowerOffAsync()=>StopAsync(true);
    /// <summary>
    /// Only the first call proceeds; later calls return at once.
    /// </summary>
    async ValueTask StopAsync(bool intentional){if(Interlocked.Exchange(ref _disposeStarted,1)!=0)return;
        bool playOffCue;
        lock(_stateSync){
            _transmitting=false;
            _gate.Reset();
            _manualPttUntil=0;
            _inputCapture=true;
            // _powerSounds decides whether an off cue plays; it can only be requested on an
            // intentional power-off with healthy devices and power sounds on.
            playOffCue=_powerSounds.Off(intentional && _healthy && _settings.PowerSounds,_deafened);
        }
        // Cancelling _stop ends the poll, receive, send and health loops, and completing the
        // writer ends the send loop.
        _stop.Cancel();
        _outgoing.Writer.TryComplete();
        _client.StateChanged-=UpdateNets;
        Exception? pending=null;
        // The audio pump still runs here, so the off cue plays for 260 ms before _audioStop ends
        // it.
        try{await Task.WhenAll(_health,_input,_send,_receive,_shortcutSetupTask);await _client.DisposeAsync();_mixer.Clear();
            if(playOffCue){if(_output is not null && _healthy){_mixer.PowerCue(false);await Task.Delay(260);}}}
        catch(Exception ex){pending=ex;}
        _audioStop.Cancel();
        await _audio;StopDevices();
        _devices.Dispose();_audioStop.Dispose();_stop.Dispose();
        // Rethrows the first failure with its stack trace only after every resource has been
        // released.
        if(pending is not null)System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pending).Throw();}
}
