/*
 * Drives the red, yellow, green and optional blue lamp outputs, plus an optional buzzer, from the
 * equipment state machine and the highest active alarm level. Start subscribes to equipment-state
 * and alarm events, creates paused blink timers and applies the current state once. After that,
 * every event goes through ApplyCurrentState into ApplyState. ApplyState maps the state and alarm
 * level to a configured behavior, swaps in an operator takeover behavior unless the mapped state
 * is EmergencyStop, updates the buzzer mute gate, publishes a state event and writes the outputs.
 * The two timers flip shared slow and fast phase flags and rewrite outputs from the current
 * behavior under _syncRoot. A running test suspends event-driven updates until it ends, and
 * Suspend hands back the takeover, last state and mute flag so a later Start can carry them on.
 */
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Services;
using SDM.Core.Abstractions;
using SDM.Core.Diagnostics;
using SDM.Core.Events;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Motion.Abstractions;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Component.SignalTower.Parts;

/// <summary>
/// 信号塔部件。包含红/黄/绿三灯，Blue 和 Buzzer 是可选 DO 槽。
/// 
/// Start/Suspend/Stop 控制订阅、闪烁与蜂鸣静音门控。
/// TakeOverAsync / ReleaseAsync 是接管状态能力。
/// </summary>
public sealed class SignalTowerPart : PartBase, ISignalTower, ISignalTowerBuzzer
{
    private const string SlowBlinkMsParam = "slowBlinkMs";
    private const string FastBlinkMsParam = "fastBlinkMs";
    /// <summary>
    /// Codes for the EqpCommandResult values: the first rejects a takeover whose behavior ID the
    /// settings cannot resolve, and the other two are handed to RunCommandAsync for the take-over
    /// and release commands.
    /// </summary>
    private const string BehaviorNotFoundCode = "SignalTowerBehaviorNotFound";
    private const string TakeOverFailedCode = "SignalTowerTakeOverFailed";
    private const string ReleaseFailedCode = "SignalTowerReleaseFailed";

    /// <summary>
    /// Set by Start and cleared by Suspend, so null means not attached; ApplyCurrentState and
    /// FindBehavior copy it to a local before checking it.
    /// </summary>
    private SignalTowerPartDependencies? _deps;
    /// <summary>
    /// Created paused in Start, armed or paused by ApplyBehaviorOutputs, and disposed and nulled in
    /// Suspend.
    /// </summary>
    private Timer? _slowBlinkTimer;
    private Timer? _fastBlinkTimer;
    private IDisposable? _runtimeSubscription;
    private IDisposable? _alarmChangedSubscription;
    private readonly object _syncRoot = new();
    private readonly FailureLogGate _logGate = new();
    /// <summary>
    /// Current on/off phase of each blink rate; each tick inverts only its own flag, and
    /// ApplyBehaviorOutputs resets both to true so a new behavior starts in the on phase.
    /// </summary>
    private bool _slowBlinkToggle;
    private bool _fastBlinkToggle;
    /// <summary>
    /// Makes Start run only once until Suspend clears it; ApplyCurrentState and TestBehaviorAsync
    /// do nothing while it is false.
    /// </summary>
    private bool _isStarted;
    /// <summary>当前接管的信号状态行为 ID。null 表示禁用（自动）来自 StateMachine。</summary>
    private string? _overrideBehaviorId;
    /// <summary>
    /// Starts as Offline until the first apply or a carried session sets it; ApplyBuzzerMuteGate
    /// compares the newly mapped state against it before ApplyState overwrites it.
    /// </summary>
    private SignalTowerState _lastSignalState = SignalTowerState.Offline;
    /// <summary>
    /// The behavior the blink ticks redraw; ApplyState and TestBehaviorAsync set it, and Suspend
    /// clears it so later ticks write nothing.
    /// </summary>
    private SignalStateBehaviorModel? _currentBehavior;
    /// <summary>
    /// Non-null while TestBehaviorAsync is showing a behavior; event handlers and takeover commands
    /// skip re-applying while it is set, and WriteBuzzerOutput ignores the mute flag.
    /// </summary>
    private CancellationTokenSource? _testCts;
    /// <summary>蜂鸣器静音标志：操作员静音后置 true；当前条件"本应蜂鸣"消失或切换到不同的蜂鸣状态后自动清除。</summary>
    private bool _buzzerMuted;
    /// <summary>上一次应用状态时"本应蜂鸣"的结果（映射+接管结果，未经静音门控）。</summary>
    private bool _lastWouldBuzz;

    public IDigitalOutput? Red { get; private set; }
    public IDigitalOutput? Yellow { get; private set; }
    public IDigitalOutput? Green { get; private set; }
    [OptionalSlot] public IDigitalOutput? Blue { get; private set; }
    [OptionalSlot] public IDigitalOutput? Buzzer { get; private set; }

    /// <summary>
    /// Returns the last mapped signal state, not the takeover behavior, so it still reports the
    /// real state while an override is shown.
    /// </summary>
    public SignalTowerState CurrentState
    {
        get
        {
            lock (_syncRoot)
            {
                return _lastSignalState;
            }
        }
    }

    protected override void OnInitialize()
    {
        // Red, Yellow and Green are resolved through GetPortKey; Blue and Buzzer are resolved only
        // when an optional port key exists, and otherwise stay null so every write to them is
        // skipped.
        IDigitalOutput red = Hardware.GetDigitalOutput(GetPortKey("Red"));
        IDigitalOutput yellow = Hardware.GetDigitalOutput(GetPortKey("Yellow"));
        IDigitalOutput green = Hardware.GetDigitalOutput(GetPortKey("Green"));
        IDigitalOutput? blue = null;
        string? bluePortKey = GetOptionalPortKey("Blue");
        if (bluePortKey is not null)
            blue = Hardware.GetDigitalOutput(bluePortKey);

        IDigitalOutput? buzzer = null;
        string? buzzerPortKey = GetOptionalPortKey("Buzzer");
        if (buzzerPortKey is not null)
            buzzer = Hardware.GetDigitalOutput(buzzerPortKey);

        // The properties are assigned only after all lookups have run, so a lookup that throws
        // leaves the previously assigned ports unchanged.
        Red = red;
        Yellow = yellow;
        Green = green;
        Blue = blue;
        Buzzer = buzzer;
    }

    /// <summary>挂接运行依赖并启动部件。</summary>
    /// <param name="deps">运行依赖。</param>
    /// <param name="carried">上一轮挂载留存的接管状态，重装时继承。</param>
    internal void Start(SignalTowerPartDependencies deps, SignalTowerSessionState? carried = null)
    {
        ArgumentNullException.ThrowIfNull(deps);

        lock (_syncRoot)
        {
            // The check and the flag set happen under one lock, so two concurrent Start calls
            // subscribe and create timers only once.
            if (_isStarted)
            {
                return;
            }

            _isStarted = true;
            _deps = deps;
            // Restores takeover, last state and mute flag from a previous session; _lastWouldBuzz
            // is not carried and stays false, so IsMuted and CanMute read false until the first
            // apply recomputes it.
            if (carried is not null)
            {
                _overrideBehaviorId = carried.OverrideBehaviorId;
                _lastSignalState = carried.LastSignalState;
                _buzzerMuted = carried.BuzzerMuted;
            }
        }

        // Equipment-state events are subscribed only when a device tree exists; with no EventBus
        // the subscription simply stays null.
        if (deps.DeviceTree is not null)
        {
            _runtimeSubscription = deps.EventBus?.GetEvent<PubSubEvent<EqpStateChangedEvent>>()
                .Subscribe(_ => OnRuntimeChanged());
        }

        if (deps.AlarmService is not null)
        {
            _alarmChangedSubscription = deps.EventBus?.GetEvent<PubSubEvent<AlarmChangedEvent>>()
                .Subscribe(change =>
                {
                    // A newly added or updated alarm clears the mute even if the mapped state does
                    // not change, so the buzzer sounds again; a removed alarm leaves the mute in
                    // place.
                    if (change.Kind is AlarmChangeKind.Added or AlarmChangeKind.Updated)
                    {
                        ClearMuteForNewEpisode();
                    }

                    OnAlarmChanged();
                });
        }

        lock (_syncRoot)
        {
            // 创建但不启动闪烁定时器
            _slowBlinkTimer = new Timer(OnSlowBlinkTick, null, Timeout.Infinite, Timeout.Infinite);
            _fastBlinkTimer = new Timer(OnFastBlinkTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        // Applies once right away so outputs match the current state without waiting for the first
        // event.
        ApplyCurrentState();
        deps.Logger?.Debug($"信号塔部件 {Path} 已启动");
    }

    internal SignalTowerSessionState Suspend()
    {
        // If the part is not started, only a snapshot is returned; otherwise the flag is cleared
        // first, so ApplyCurrentState calls that race with teardown return early.
        lock (_syncRoot)
        {
            if (!_isStarted)
            {
                return new SignalTowerSessionState(_overrideBehaviorId, _lastSignalState, _buzzerMuted);
            }

            _isStarted = false;
        }

        // Unsubscribing and cancelling a test run outside the lock; lamp outputs are left as they
        // are, and only Stop switches them off.
        Unwire();
        CancelTest();

        lock (_syncRoot)
        {
            // Timers are disposed and _deps cleared here, so after Suspend SafeSetOutput has no
            // logger and FindBehavior returns null.
            StopBlinkTimersLocked();
            var session = new SignalTowerSessionState(_overrideBehaviorId, _lastSignalState, _buzzerMuted);
            _deps = null;
            _currentBehavior = null;
            _lastWouldBuzz = false;
            return session;
        }
    }

    internal void Stop()
    {
        Suspend();
        // Runs after Suspend has cleared _deps, so a failed write during this switch-off is not
        // logged.
        TurnOffAll();
    }

    private void Unwire()
    {
        _runtimeSubscription?.Dispose();
        _runtimeSubscription = null;
        _alarmChangedSubscription?.Dispose();
        _alarmChangedSubscription = null;
    }

    private void CancelTest()
    {
        // Clearing the field before cancelling makes the cancelled test's finally block see that
        // it no longer owns _testCts, so it skips its restore and leaves the Dispose to this
        // method.
        CancellationTokenSource? previous = _testCts;
        _testCts = null;
        previous?.Cancel();
        previous?.Dispose();
    }

    // ── 接管能力 ──

    /// <inheritdoc />
    public async Task<EqpCommandResult> TakeOverAsync(string behaviorId, CancellationToken cancellationToken = default)
    {
        // A blank ID, an unknown ID or a part that is not attached (no _deps) all resolve to null,
        // and the command is rejected without changing the current override.
        SignalStateBehaviorModel? behavior = FindBehavior(behaviorId);
        if (behavior is null)
        {
            return EqpCommandResult.Rejected(
                Reference,
                BehaviorNotFoundCode,
                $"信号塔未切换：未配置状态 {behaviorId}。");
        }

        // Labels log lines as "DisplayName（Path）", or just Path when the display name is blank.
        string target = string.IsNullOrWhiteSpace(DisplayName) ? Path : $"{DisplayName}（{Path}）";
        string action = $"接管并应用状态 {behaviorId}";
        _deps?.Logger?.Info($"[动作开始] 信号塔 {target}：{action}");
        EqpCommandResult result = await RunCommandAsync(
            TakeOverFailedCode,
            cancellationToken,
            _ =>
            {
                lock (_syncRoot)
                {
                    // Stores the resolved model's ID; it is applied immediately unless a test is
                    // running, in which case the test's finally block applies it when the test
                    // ends.
                    _overrideBehaviorId = behavior.Id;
                }

                if (_testCts is null)
                {
                    ApplyCurrentState();
                }

                return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "Succeeded", $"已接管信号塔状态: {behaviorId}"));
            }).ConfigureAwait(false);
        LogActionResult(target, action, result);
        return result;
    }

    /// <inheritdoc />
    public async Task<EqpCommandResult> ReleaseAsync(CancellationToken cancellationToken = default)
    {
        string target = string.IsNullOrWhiteSpace(DisplayName) ? Path : $"{DisplayName}（{Path}）";
        _deps?.Logger?.Info($"[动作开始] 信号塔 {target}：释放接管");
        EqpCommandResult result = await RunCommandAsync(
            ReleaseFailedCode,
            cancellationToken,
            _ =>
            {
                lock (_syncRoot)
                {
                    // With no override, the next apply uses the behavior mapped from equipment
                    // state and alarms.
                    _overrideBehaviorId = null;
                }

                if (_testCts is null)
                {
                    ApplyCurrentState();
                }

                return ValueTask.FromResult(EqpCommandResult.Succeeded(Path, "Succeeded", "已释放信号塔状态"));
            }).ConfigureAwait(false);
        LogActionResult(target, "释放接管", result);
        return result;
    }

    private void LogActionResult(string target, string action, EqpCommandResult result)
    {
        // Success is logged at Info and failure at Warn with the result message, both under the
        // same target label.
        if (result.IsSuccess)
        {
            _deps?.Logger?.Info($"[动作完成] 信号塔 {target}：{action}");
        }
        else
        {
            _deps?.Logger?.Warn($"[动作失败] 信号塔 {target}：{action}；{result.Message}");
        }
    }

    // ── ISignalTower 专用功能 ──

    /// <summary>按当前状态机与报警快照刷新灯输出。</summary>
    public void RefreshOutputs() => ApplyCurrentState();

    /// <summary>按当前状态机与报警快照刷新灯输出（ISignalTower 接口）。</summary>
    public void NotifyCurrentState() => ApplyCurrentState();

    /// <summary>测试一个信号状态行为配置（设计时窗口调用）。显示指定时长后自动恢复。</summary>
    public async Task TestBehaviorAsync(SignalStateBehaviorModel behavior, int durationMs = 3000, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(behavior);

        // Not attached: the request is dropped and nothing is shown.
        if (!_isStarted || _deps is null)
        {
            _deps?.Logger?.Warn("信号塔部件未挂接（设备树无本部件），忽略测试请求");
            return;
        }

        // Any earlier test is cancelled; because the field is cleared first, that test's finally
        // skips its restore and this test's outputs stay in place.
        CancellationTokenSource? previous = _testCts;
        _testCts = null;
        previous?.Cancel();
        previous?.Dispose();

        // Linked to the caller's token, so the wait ends early on caller cancellation, on a newer
        // test or when Suspend calls CancelTest.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _testCts = cts;

        lock (_syncRoot)
        {
            // Setting _currentBehavior lets the blink ticks animate the tested behavior.
            _currentBehavior = behavior;
        }

        // Arms the timers and writes outputs directly; the buzzer plays its configured mode even
        // if muted, because _testCts is set.
        ApplyBehaviorOutputs(behavior);

        try
        {
            await Task.Delay(durationMs, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the test that still owns the field restores state. For example, if test A is
            // replaced by test B, A finds _testCts equal to B and does nothing; after Suspend,
            // _isStarted is false, so no re-apply happens.
            if (_testCts == cts)
            {
                _testCts = null;
                cts.Dispose();

                if (_isStarted)
                {
                    ApplyCurrentState();
                }
            }
        }
    }

    // ── 蜂鸣器静音 ──

    /// <summary>当前报警组合下信号塔理应蜂鸣且未被静音。</summary>
    public bool IsRinging
    {
        get
        {
            // True only after an apply where the behavior's buzzer mode is not Off and no mute is
            // set.
            lock (_syncRoot)
            {
                return _lastWouldBuzz && !_buzzerMuted;
            }
        }
    }

    /// <inheritdoc />
    public bool IsMuted
    {
        get
        {
            lock (_syncRoot)
            {
                return _lastWouldBuzz && _buzzerMuted;
            }
        }
    }

    /// <inheritdoc />
    public bool CanMute
    {
        get
        {
            // Same condition that Mute requires before it accepts a call.
            lock (_syncRoot)
            {
                return _lastWouldBuzz && !_buzzerMuted;
            }
        }
    }

    /// <inheritdoc />
    public event Action? StateChanged;

    /// <summary>静音蜂鸣器：仅改变软件静音标志，立刻关闭蜂鸣输出，不影响报警状态机的确认/复位。</summary>
    /// <returns>是否实际执行了静音（false 表示当前无需静音或已静音）。</returns>
    public bool Mute()
    {
        lock (_syncRoot)
        {
            // Nothing to mute, or already muted: no change and no StateChanged event.
            if (!_lastWouldBuzz || _buzzerMuted)
            {
                return false;
            }

            _buzzerMuted = true;
        }

        // Switches the buzzer off immediately instead of waiting for the next apply or tick. The
        // flag stays set until ApplyBuzzerMuteGate or an added or updated alarm clears it.
        SafeSetOutput(Buzzer, false, portName: "Buzzer");
        _deps?.Logger?.Info("信号塔蜂鸣器已静音（未确认或清除报警）");
        RaiseBuzzerStateChanged();
        return true;
    }

    private void OnRuntimeChanged()
    {
        // Events that arrive during a test are dropped; the test's finally re-applies the live
        // state, so the latest state is still shown afterwards.
        if (_testCts is not null) return;
        ApplyCurrentState();
    }

    private void OnAlarmChanged()
    {
        if (_testCts is not null) return;
        ApplyCurrentState();
    }

    private void ApplyCurrentState()
    {
        // Reads the live equipment state and highest active alarm each time, rather than using
        // values from the triggering event.
        SignalTowerPartDependencies? deps = _deps;
        if (!_isStarted || deps is null)
        {
            return;
        }

        ApplyState(
            GetCurrentEquipmentState(deps),
            GetHighestActiveAlarmLevel(deps));
    }

    internal void ApplyState(EquipmentState equipmentState, AlarmLevel? highestAlarmLevel)
    {
        // The behavior for the mapped state can be null when the settings have no entry for that
        // state.
        var signalState = SignalStateMapper.Map(equipmentState, highestAlarmLevel);
        SignalStateBehaviorModel? behaviorForState = FindBehavior(signalState);
        string stateText = SignalStateMapper.StateText(signalState);

        // 安全状态绝不被接管覆盖，始终走映射结果
        string? overrideId;
        // Takes a copy under the lock so a concurrent TakeOverAsync or ReleaseAsync cannot change
        // it halfway through this apply.
        lock (_syncRoot) { overrideId = _overrideBehaviorId; }

        // The safety state (EmergencyStop) skips the override, so an operator takeover can never
        // hide it; the mapped behavior always applies there.
        if (!IsSafetyState(signalState)
            && !string.IsNullOrWhiteSpace(overrideId))
        {
            SignalStateBehaviorModel? overrideBehavior = FindBehavior(overrideId);
            if (overrideBehavior is not null)
            {
                behaviorForState = overrideBehavior;
                // Published state text is the override's name, falling back to the mapped state's
                // text when the name is blank.
                stateText = string.IsNullOrWhiteSpace(overrideBehavior.Name)
                    ? SignalStateMapper.StateText(signalState)
                    : overrideBehavior.Name;
            }
        }

        // Computed from the behavior's configuration before muting, so it records whether the
        // buzzer would sound, not what is written.
        bool wouldBuzz = behaviorForState is not null && behaviorForState.Buzzer != BuzzerBehaviorMode.Off;
        // Must run before _lastSignalState is updated, because the gate compares against the
        // previous state. If the mapped state stays the same, a mute holds; if it changes and the
        // new behavior still buzzes, the mute is cleared.
        ApplyBuzzerMuteGate(signalState, wouldBuzz);

        lock (_syncRoot)
        {
            _lastSignalState = signalState;
            _currentBehavior = behaviorForState;
        }

        // The event and StateChanged are raised on every apply, even when nothing changed.
        PublishStateEvent(stateText, behaviorForState);
        RaiseBuzzerStateChanged();

        // No behavior configured: every output is switched off and both timers are paused.
        if (behaviorForState is null)
        {
            TurnOffAll();
            StopBlinkTimers();
            return;
        }

        ApplyBehaviorOutputs(behaviorForState);
    }

    private void ApplyBehaviorOutputs(SignalStateBehaviorModel behavior)
    {
        (int slowMs, int fastMs) = GetBlinkIntervals();
        bool useSlow = HasSlowMode(behavior);
        bool useFast = HasFastMode(behavior);

        lock (_syncRoot)
        {
            _slowBlinkToggle = true;
            _fastBlinkToggle = true;
            // A timer is armed only if some output uses its rate, with period equal to due time.
            // For example, slowMs 500 flips the slow phase every 500 ms: 500 ms on, then 500 ms
            // off.
            _slowBlinkTimer?.Change(useSlow ? slowMs : Timeout.Infinite, useSlow ? slowMs : Timeout.Infinite);
            _fastBlinkTimer?.Change(useFast ? fastMs : Timeout.Infinite, useFast ? fastMs : Timeout.Infinite);
        }

        // Writes right away with both phases on, so blinking outputs start lit instead of waiting
        // one interval.
        ApplyOutputs(behavior, slowPhase: true, fastPhase: true);
    }

    private void OnSlowBlinkTick(object? state)
    {
        SignalStateBehaviorModel? behavior;
        bool slowPhase;
        bool fastPhase;
        // The phase is flipped and the behavior read under the lock, and the write happens outside
        // it; the fast phase is passed unchanged, so a slow tick does not disturb fast-blinking
        // outputs.
        lock (_syncRoot)
        {
            behavior = _currentBehavior;
            _slowBlinkToggle = !_slowBlinkToggle;
            slowPhase = _slowBlinkToggle;
            fastPhase = _fastBlinkToggle;
        }

        if (behavior is not null)
        {
            ApplyOutputs(behavior, slowPhase, fastPhase);
        }
    }

    private void OnFastBlinkTick(object? state)
    {
        SignalStateBehaviorModel? behavior;
        bool slowPhase;
        bool fastPhase;
        lock (_syncRoot)
        {
            // Mirror of the slow tick, with only the fast phase inverted.
            behavior = _currentBehavior;
            _fastBlinkToggle = !_fastBlinkToggle;
            slowPhase = _slowBlinkToggle;
            fastPhase = _fastBlinkToggle;
        }

        if (behavior is not null)
        {
            ApplyOutputs(behavior, slowPhase, fastPhase);
        }
    }

    /// <summary>测试钩子：手动触发一拍闪烁 tick（跳过定时器等待）。仅供单测。</summary>
    internal void PumpBlinkTickForTest()
    {
        // Flips both phases once each and writes twice, with no timer wait.
        OnSlowBlinkTick(null);
        OnFastBlinkTick(null);
    }

    private void ApplyOutputs(SignalStateBehaviorModel behavior, bool slowPhase, bool fastPhase)
    {
        // Ports that did not resolve are skipped inside each writer.
        WriteLightOutput(Red, behavior.Red, slowPhase, fastPhase, "Red");
        WriteLightOutput(Yellow, behavior.Yellow, slowPhase, fastPhase, "Yellow");
        WriteLightOutput(Green, behavior.Green, slowPhase, fastPhase, "Green");
        WriteLightOutput(Blue, behavior.Blue, slowPhase, fastPhase, "Blue");
        WriteBuzzerOutput(Buzzer, behavior.Buzzer, slowPhase, fastPhase);
    }

    private void WriteLightOutput(IDigitalOutput? port, SignalBehaviorMode mode, bool slowPhase, bool fastPhase, string portName)
    {
        if (port is null) return;

        // Any mode outside the four listed values writes off.
        bool value = mode switch
        {
            SignalBehaviorMode.Off => false,
            SignalBehaviorMode.Solid => true,
            SignalBehaviorMode.SlowBlink => slowPhase,
            SignalBehaviorMode.FastBlink => fastPhase,
            _ => false
        };

        SafeSetOutput(port, value, portName);
    }

    private void WriteBuzzerOutput(IDigitalOutput? port, BuzzerBehaviorMode mode, bool slowPhase, bool fastPhase)
    {
        if (port is null) return;

        bool muted;
        // Mute applies only outside a test; during a test the buzzer follows the tested behavior.
        lock (_syncRoot) { muted = _buzzerMuted && _testCts is null; }
        if (muted)
        {
            SafeSetOutput(port, false, portName: "Buzzer");
            return;
        }

        bool value = mode switch
        {
            BuzzerBehaviorMode.Off => false,
            BuzzerBehaviorMode.Continuous => true,
            BuzzerBehaviorMode.SlowBeep => slowPhase,
            BuzzerBehaviorMode.FastBeep => fastPhase,
            BuzzerBehaviorMode.Intermittent => slowPhase,
            _ => false
        };

        SafeSetOutput(port, value, portName: "Buzzer");
    }

    private void ClearMuteForNewEpisode()
    {
        // Only clears the flag; the buzzer sounds again at the next apply, which the alarm handler
        // runs right after unless a test is active.
        lock (_syncRoot) { _buzzerMuted = false; }
    }

    /// <summary>根据本次应用结果维护静音门控：wouldBuzz 消失或信号状态切换则清除静音标志。</summary>
    private void ApplyBuzzerMuteGate(SignalTowerState signalState, bool wouldBuzz)
    {
        lock (_syncRoot)
        {
            if (!wouldBuzz)
            {
                _buzzerMuted = false;
            }
            else if (signalState != _lastSignalState)
            {
                _buzzerMuted = false;
            }

            // Read by IsRinging, IsMuted, CanMute and Mute until the next apply.
            _lastWouldBuzz = wouldBuzz;
        }
    }

    private void RaiseBuzzerStateChanged()
    {
        // Invoked synchronously on whichever thread ran ApplyState or Mute, including event-bus
        // callbacks.
        StateChanged?.Invoke();
    }

    private void TurnOffAll()
    {
        // The buzzer is forced off here regardless of the mute flag.
        SafeSetOutput(Red, false, portName: "Red");
        SafeSetOutput(Yellow, false, portName: "Yellow");
        SafeSetOutput(Green, false, portName: "Green");
        SafeSetOutput(Blue, false, portName: "Blue");
        SafeSetOutput(Buzzer, false, portName: "Buzzer");
    }

    /// <summary>安全 DO 写入：吞掉 port 异常，留一条 warning 日志。设备通信中断不应连带摧毁状态机。</summary>
    private void SafeSetOutput(IDigitalOutput? port, bool value, string portName = "")
    {
        if (port is null) return;

        // The logger is taken from _deps, so writes made while the part is not attached are never
        // logged.
        ILogService? logger = _deps?.Logger;
        try
        {
            port.Set(value);
            // After a successful write, _logGate decides whether to report recovery for this port
            // and how many repeated warnings it held back.
            if (_logGate.Recovered(out int suppressed, portName))
                logger?.Info($"信号塔 DO 写入已恢复 ({portName})" + (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : ""));
        }
        catch (Exception ex)
        {
            // On failure, _logGate decides whether this port's message is logged, and the
            // exception never reaches the caller.
            if (_logGate.ShouldLog(ex.Message, portName))
                logger?.Warn($"信号塔 DO 写入失败 ({portName}): {ex.Message}");
        }
    }

    private void StopBlinkTimers()
    {
        // Pauses the timers but keeps them for reuse, unlike StopBlinkTimersLocked, which Suspend
        // uses to dispose and null them.
        _slowBlinkTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _fastBlinkTimer?.Change(Timeout.Infinite, Timeout.Infinite);
    }

    private void StopBlinkTimersLocked()
    {
        _slowBlinkTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        // After disposal the fields are null, so later Change calls in ApplyBehaviorOutputs are
        // skipped through the null-conditional.
        _slowBlinkTimer?.Dispose();
        _slowBlinkTimer = null;
        _fastBlinkTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        _fastBlinkTimer?.Dispose();
        _fastBlinkTimer = null;
    }

    private SignalStateBehaviorModel? FindBehavior(SignalTowerState signalState)
    {
        SignalTowerPartDependencies? deps = _deps;
        if (deps is null)
        {
            return null;
        }

        // Settings are loaded again on each call, and the first behavior whose State matches is
        // used.
        return deps.Settings.LoadActive().StateBehaviors.FirstOrDefault(b => b.State == signalState);
    }

    private SignalStateBehaviorModel? FindBehavior(string? behaviorId)
    {
        if (string.IsNullOrWhiteSpace(behaviorId))
        {
            return null;
        }

        SignalTowerPartDependencies? deps = _deps;
        if (deps is null)
        {
            return null;
        }

        // Looked up by ID through the settings, so the result can differ from the behavior mapped
        // to the current state.
        return deps.Settings.FindBehavior(behaviorId);
    }

    private static bool IsSafetyState(SignalTowerState signalState) =>
        signalState is SignalTowerState.EmergencyStop;

    private static bool HasSlowMode(SignalStateBehaviorModel behavior) =>
        behavior.Red == SignalBehaviorMode.SlowBlink ||
        behavior.Yellow == SignalBehaviorMode.SlowBlink ||
        behavior.Green == SignalBehaviorMode.SlowBlink ||
        behavior.Blue == SignalBehaviorMode.SlowBlink ||
        behavior.Buzzer == BuzzerBehaviorMode.SlowBeep ||
        behavior.Buzzer == BuzzerBehaviorMode.Intermittent;

    private static bool HasFastMode(SignalStateBehaviorModel behavior) =>
        behavior.Red == SignalBehaviorMode.FastBlink ||
        behavior.Yellow == SignalBehaviorMode.FastBlink ||
        behavior.Green == SignalBehaviorMode.FastBlink ||
        behavior.Blue == SignalBehaviorMode.FastBlink ||
        behavior.Buzzer == BuzzerBehaviorMode.FastBeep;

    private (int slowMs, int fastMs) GetBlinkIntervals() =>
        (_deps ?? throw new InvalidOperationException("信号塔尚未装配。"))
        .Settings.LoadBlinkIntervals();

    private void PublishStateEvent(string stateText, SignalStateBehaviorModel? behavior)
    {
        // With no behavior, every indicator is 0; the Configured flags only tell whether the port
        // resolved in OnInitialize.
        _deps?.EventBus?.GetEvent<PubSubEvent<SignalTowerStateEvent>>().Publish(new SignalTowerStateEvent(
            behavior is null ? 0 : SignalStateMapper.ToIndicator(behavior.Red),
            behavior is null ? 0 : SignalStateMapper.ToIndicator(behavior.Yellow),
            behavior is null ? 0 : SignalStateMapper.ToIndicator(behavior.Green),
            behavior is null ? 0 : SignalStateMapper.ToIndicator(behavior.Blue),
            StateText: stateText,
            RedResourceConfigured: HasConfiguredResource(Red),
            YellowResourceConfigured: HasConfiguredResource(Yellow),
            GreenResourceConfigured: HasConfiguredResource(Green),
            BlueResourceConfigured: HasConfiguredResource(Blue)));
    }

    private static bool HasConfiguredResource(IDigitalOutput? port) => port is not null;

    private static EquipmentState GetCurrentEquipmentState(SignalTowerPartDependencies deps)
    {
        if (deps.DeviceTree is null)
            return EquipmentState.NotInitialized;

        try
        {
            // An InvalidOperationException from the device tree is treated the same as having no
            // tree: NotInitialized.
            return deps.DeviceTree.Current.StateMachine.CurrentState;
        }
        catch (InvalidOperationException)
        {
            return EquipmentState.NotInitialized;
        }
    }

    private static AlarmLevel? GetHighestActiveAlarmLevel(SignalTowerPartDependencies deps)
    {
        if (deps.AlarmService is null)
        {
            return null;
        }

        IReadOnlyList<Alarm> alarms = deps.AlarmService.GetActiveAlarms();
        if (alarms.Count == 0)
        {
            return null;
        }

        // Takes the largest level in AlarmLevel's ordering, or null when there is no alarm service
        // or no active alarm.
        return alarms.OrderByDescending(a => a.Level).Select(a => (AlarmLevel?)a.Level).FirstOrDefault();
    }

    /// <summary>
    /// Explicit interface implementation that exposes the base part's Reference for the capability
    /// interface.
    /// </summary>
    string IEquipmentCapability.Reference => base.Reference;
}
