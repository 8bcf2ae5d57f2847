/*
 * Ties the signal tower part host to the application's runtime lifecycle. StartAsync starts the
 * host, OnApplicationReadyAsync makes it broadcast the current light state, and StopAsync stops
 * it. Each step logs a message and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using Plugin.Component.SignalTower.Services;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.SignalTower
{
    internal sealed class SignalTowerRuntimeParticipant : ISdmRuntimeParticipant
    {
        private readonly SignalTowerPartHost _partHost;
        private readonly ILogService _logger;

        public SignalTowerRuntimeParticipant(
            SignalTowerPartHost partHost,
            ILogService logger)
        {
            _partHost = partHost;
            _logger = logger;
            // Describes the participant with normal criticality and lists
            // "Plugin.Platform.Equipment" as the single participant it depends on.
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.Component.SignalTower",
                "信号塔",
                RuntimeCriticality.Normal,
                new[] { "Plugin.Platform.Equipment" });
        }

        public RuntimeParticipantDescriptor Descriptor { get; }

        public Task InitializeAsync(CancellationToken ct)
        {
            // Only InitializeAsync and StartAsync check the token before doing their work; the
            // ready and stop steps run whatever its state.
            ct.ThrowIfCancellationRequested();
            _logger.Info("信号塔组件配置初始化完成（部件模型：设备树 SignalTower）");
            return Task.CompletedTask;
        }

        public Task StartAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _partHost.Start();
            _logger.Info("信号塔部件宿主已启动");
            return Task.CompletedTask;
        }

        public Task OnApplicationReadyAsync(CancellationToken ct)
        {
            _partHost.NotifyCurrentState();
            _logger.Info("信号塔：应用就绪，已广播当前灯色状态");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            _partHost.Stop();
            _logger.Info("信号塔部件宿主已停止");
            return Task.CompletedTask;
        }
    }
}
