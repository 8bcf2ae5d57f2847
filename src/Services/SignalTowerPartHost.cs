/*
 * Drives the signal tower from the device part tree. Start subscribes to topology, equipment-state
 * and alarm events, then attaches the first SignalTowerPart found in the tree and starts it with
 * the host's services. When no part exists, the host computes a software-only tower state from
 * equipment state and alarms, and publishes it as SignalTowerStateEvent. The buzzer interface is
 * forwarded to the attached part, or else served from software mute flags. _sync guards the
 * attached part, the started flag and those flags. Stop unsubscribes and fully stops the part, and
 * Dispose simply calls Stop.
 */
using System;
using System.Linq;
using Plugin.Component.SignalTower.Models;
using Plugin.Component.SignalTower.Parts;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.SignalTower.Services
{
    [Singleton]
    public sealed class SignalTowerPartHost : ISignalTowerBuzzer, IDisposable
    {
        private readonly SignalTowerSettingsService _settingsService;
        /// <summary>
        /// Every optional collaborator is used through null-conditional access or a null check, so
        /// the host runs with any of them missing. Without a part tree it stays in software mode
        /// and reports Offline.
        /// </summary>
        private readonly IAlarmSystem? _alarmService;
        private readonly IEventAggregator? _eventBus;
        private readonly IDevicePartTree? _partTree;
        private readonly ILogService? _logger;
        private readonly object _sync = new();

        private IDisposable? _topologySubscription;
        private IDisposable? _stateSubscription;
        private IDisposable? _alarmSubscription;

        /// <summary>
        /// The attached part. It is only swapped under _sync, and at most one part is driven at a
        /// time.
        /// </summary>
        private SignalTowerPart? _current;
        private bool _isStarted;

        /// <summary>
        /// These software buzzer flags only matter while no part is attached; every buzzer member
        /// prefers the part when one exists.
        /// </summary>
        private bool _softwareWouldBuzz;
        private bool _softwareMuted;
        private SignalTowerState _softwareSignalState;

        public SignalTowerPartHost(
            SignalTowerSettingsService settingsService,
            ILogService? logger = null,
            IAlarmSystem? alarmService = null,
            IEventAggregator? eventBus = null,
            IDevicePartTree? partTree = null)
        {
            _settingsService = settingsService;
            _logger = logger;
            _alarmService = alarmService;
            _eventBus = eventBus;
            _partTree = partTree;
        }

        public SignalTowerPart? CurrentPart
        {
            get
            {
                lock (_sync)
                {
                    return _current;
                }
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                // The flag is set under the lock before subscribing, so a second or concurrent
                // Start returns early and never subscribes twice.
                if (_isStarted)
                    return;

                _isStarted = true;
            }

            _topologySubscription = _eventBus
                ?.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>()
                .Subscribe(_ => OnTopologyRebuilt());
            _stateSubscription = _eventBus
                ?.GetEvent<PubSubEvent<EqpStateChangedEvent>>()
                .Subscribe(_ => OnStateChanged());
            _alarmSubscription = _eventBus
                ?.GetEvent<PubSubEvent<AlarmChangedEvent>>()
                .Subscribe(_ => OnAlarmChanged());

            // There is no previous part after a fresh start, so nothing is suspended or handed off
            // here.
            AttachFromTree(topologyReplaced: false);

            // Publish a software state immediately, so listeners have a tower state even before
            // any event arrives.
            if (CurrentPart == null)
            {
                RefreshSoftwareTower();
            }

            _logger?.Debug("信号塔部件宿主已启动");
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (!_isStarted)
                    return;

                // DetachLocked is asked for a full stop, so the part is stopped rather than
                // suspended. Dispose relies on the _isStarted check, so repeated calls do nothing.
                _isStarted = false;
                _topologySubscription?.Dispose();
                _topologySubscription = null;
                _stateSubscription?.Dispose();
                _stateSubscription = null;
                _alarmSubscription?.Dispose();
                _alarmSubscription = null;
                DetachLocked(fullStop: true);
            }

            _logger?.Debug("信号塔部件宿主已停止");
        }

        public void Dispose() => Stop();

        public void NotifyCurrentState()
        {
            var part = CurrentPart;
            if (part != null)
                part.NotifyCurrentState();
            else
                RefreshSoftwareTower();
        }

        private void OnTopologyRebuilt()
        {
            _logger?.Info("设备拓扑重建，信号塔部件整件换装（熄灯后重挂）");
            // A topology rebuild forces the old part to Stop with no handoff. If the rebuilt tree
            // yields the very same instance, AttachFromTree leaves it untouched.
            AttachFromTree(topologyReplaced: true);

            if (CurrentPart == null)
            {
                RefreshSoftwareTower();
            }
        }

        private void OnStateChanged()
        {
            // Every state change re-resolves the part. When the resolved instance is unchanged,
            // AttachFromTree returns without touching it.
            AttachFromTree(topologyReplaced: false);

            if (CurrentPart == null)
            {
                RefreshSoftwareTower();
            }
        }

        private void OnAlarmChanged()
        {
            // Only the software tower reacts here. An attached part receives the alarm service and
            // event bus through its dependencies.
            if (CurrentPart == null)
            {
                RefreshSoftwareTower();
            }
        }

        private void AttachFromTree(bool topologyReplaced)
        {
            SignalTowerPart? resolved = null;
            try
            {
                // The tree is read outside the lock. If the read throws, resolved stays null,
                // which detaches the current part with a full stop.
                var structural = _partTree?.Tree?.PartsOfType<SignalTowerPart>().ToList();
                if (structural is { Count: > 1 })
                {
                    _logger?.Warn($"设备部件树上声明了 {structural.Count} 个信号塔部件，自动灯效只驱动第一个（{structural[0].Path}）；其余可经流程节点按路径接管。");
                }

                if (structural is { Count: > 0 })
                {
                    resolved = structural[0];
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn("信号塔部件树读取失败: " + ex.Message);
            }

            SignalTowerSessionState? handoff = null;
            lock (_sync)
            {
                // Returns early if Stop ran meanwhile or the part is unchanged, so repeated events
                // cause no restart.
                if (!_isStarted || ReferenceEquals(_current, resolved))
                    return;

                if (_current != null)
                {
                    // The old part is stopped when the topology was replaced or no part remains.
                    // Otherwise another instance replaced it in the same topology, so the old part
                    // is suspended and its session state is passed to the new part's Start.
                    bool fullStop = topologyReplaced || resolved == null;
                    if (fullStop)
                    {
                        _current.Stop();
                    }
                    else
                    {
                        handoff = _current.Suspend();
                    }

                    // Unsubscribe before dropping the reference, so the old part's events are no
                    // longer forwarded as host StateChanged.
                    _current.StateChanged -= OnPartStateChanged;
                    _current = null;
                }

                if (resolved != null)
                {
                    _current = resolved;
                    _current.StateChanged += OnPartStateChanged;
                    _current.Start(
                        new SignalTowerPartDependencies(_settingsService, _logger, _partTree, _alarmService, _eventBus),
                        handoff);
                }
            }
        }

        /// <summary>
        /// The caller must hold _sync. When suspending, the returned session state is discarded.
        /// </summary>
        private void DetachLocked(bool fullStop)
        {
            if (_current == null)
                return;

            _current.StateChanged -= OnPartStateChanged;
            if (fullStop)
            {
                _current.Stop();
            }
            else
            {
                _current.Suspend();
            }

            _current = null;
        }

        /// <summary>纯软件外观：结构树里没有信号塔部件实体时的灯态刷新。</summary>
        private void RefreshSoftwareTower()
        {
            // A missing behavior for the state leaves every lamp at 0 and the buzzer silent.
            var signalState = SignalStateMapper.Map(ReadEquipmentState(), ReadHighestActiveAlarmLevel());
            var behavior = _settingsService.LoadActive().StateBehaviors.FirstOrDefault(b => b.State == signalState);

            var description = SignalStateMapper.StateText(signalState);
            var buzzerSounds = behavior != null && behavior.Buzzer != BuzzerBehaviorMode.Off;
            lock (_sync)
            {
                // When the new state's buzzer is silent, any mute is cleared, so the next buzzing
                // state starts unmuted. A mute survives only while the same buzzing state repeats;
                // for example, muted in Alarm then moving to Warning with a buzzer rings again.
                if (!buzzerSounds)
                {
                    _softwareMuted = false;
                }
                else if (signalState != _softwareSignalState)
                {
                    // 消音绑定当前状态，状态一离开就重新激活蜂鸣（让未确认的换档告警不被旧消音吞掉）。
                    _softwareMuted = false;
                }

                _softwareWouldBuzz = buzzerSounds;
                _softwareSignalState = signalState;
            }

            // The event is published outside the lock, and StateChanged fires on every refresh
            // even when nothing changed.
            _eventBus?.GetEvent<PubSubEvent<SignalTowerStateEvent>>().Publish(new SignalTowerStateEvent(
                behavior != null ? SignalStateMapper.ToIndicator(behavior.Red) : 0,
                behavior != null ? SignalStateMapper.ToIndicator(behavior.Yellow) : 0,
                behavior != null ? SignalStateMapper.ToIndicator(behavior.Green) : 0,
                behavior != null ? SignalStateMapper.ToIndicator(behavior.Blue) : 0,
                description,
                true,
                true,
                true,
                true));
            StateChanged?.Invoke();
        }

        private EquipmentState ReadEquipmentState()
        {
            // Only InvalidOperationException is turned into Offline; any other exception from
            // reading the state propagates to the caller.
            if (_partTree == null)
                return EquipmentState.Offline;

            try
            {
                return _partTree.Current.StateMachine.CurrentState;
            }
            catch (InvalidOperationException)
            {
                return EquipmentState.Offline;
            }
        }

        private AlarmLevel? ReadHighestActiveAlarmLevel()
        {
            // Returns null when there is no alarm service or no active alarm, so Map uses the
            // runtime state. Otherwise it returns the level with the largest enum value.
            var alarms = _alarmService?.GetActiveAlarms();
            if (alarms is not { Count: > 0 })
                return null;

            return alarms
                .OrderByDescending(a => a.Level)
                .Select(a => (AlarmLevel?)a.Level)
                .FirstOrDefault();
        }

        /// <summary>
        /// In software mode, ringing and being mutable are the same condition: the current state's
        /// buzzer sounds and has not been muted. These flags are read without taking the lock.
        /// </summary>
        public bool IsRinging =>
            CurrentPart is { } part
                ? part.IsRinging
                : _softwareWouldBuzz && !_softwareMuted;

        public bool IsMuted =>
            CurrentPart is { } part
                ? part.IsMuted
                : _softwareWouldBuzz && _softwareMuted;

        public bool CanMute =>
            CurrentPart is { } part
                ? part.CanMute
                : _softwareWouldBuzz && !_softwareMuted;

        public event Action? StateChanged;

        /// <summary>
        /// Returns false when there is nothing to mute or it is already muted. StateChanged is
        /// raised outside the lock, only after a real change.
        /// </summary>
        public bool Mute()
        {
            if (CurrentPart is { } part)
                return part.Mute();

            lock (_sync)
            {
                if (!_softwareWouldBuzz || _softwareMuted)
                    return false;

                _softwareMuted = true;
            }

            StateChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Re-raises the attached part's changes, so host subscribers need not track which part is
        /// current.
        /// </summary>
        private void OnPartStateChanged()
        {
            StateChanged?.Invoke();
        }
    }
}
