/*
 * Owns the listener lifecycle. The constructor starts the auto-detect UDP servers, and
 * StartListenServers opens TCP on the configured port only when settings allow it. Every
 * assignment to TcpStatus raises ServerStatusChanged, including the Stopped set by Kill. Kill
 * stops only the TCP and UDP listeners, while KillAll also stops auto-detection.
 */
using System;
using NLog;
using System.Diagnostics;
using MediaMonkey_Remote_Library.Communication.Client;
using MediaMonkey_Remote_Library.Communication.Network;
using MediaMonkey_Remote_Library.Helpers;
using System.Collections.Generic;
using System.Linq;
using MediaMonkey_Remote_Library.Communication.Helpers;

namespace MediaMonkey_Remote_Library.Communication.Server
{
	public class ServerHandler
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		public event Action<ServerHandler> ServerStatusChanged;
		protected virtual void OnServerStatusChanged()
		{
			ServerStatusChanged?.Invoke(this);
		}

		private TcpServer _tcp;
		private UdpServer _udp;
		private readonly AutoDetectServer[] _autoDetectServers;
		private List<AServer> _servers = new List<AServer>();

		private ListenerStatus _tcpStatus = ListenerStatus.Stopped;
		
		public ListenerStatus TcpStatus
		{
			get { return _tcpStatus; }
			set { _tcpStatus = value;
				OnServerStatusChanged();
			}
		}

		public ServerHandler()
		{
			try
			{
				// If starting fails, the field stays null; InvalidateAutoDetectCache and KillAll
				// both guard against that.
				_autoDetectServers = AutoDetectServer.StartAutoDetectServers();
			}
			catch (Exception)
			{
				logger.Error("Error setting up ADS");
			}
		}

		public void InvalidateAutoDetectCache()
		{
			if (_autoDetectServers == null)
			{
				return;
			}
			foreach (var ads in _autoDetectServers)
			{
				ads.InvalidateCache();
			}
		}

		public void Kill()
		{
			_tcp?.Kill();
			_udp?.Kill();
			TcpStatus = ListenerStatus.Stopped;
		}

		public void KillAll()
		{
			Kill();
			_autoDetectServers?.ToList().ForEach(p => p.Kill());
		}

		/// <summary>
		/// Kill runs first, so the old listener stops and the status passes through Stopped before
		/// the new attempt.
		/// </summary>
		public void RestartListenServers()
		{
			Kill();
			StartListenServers();
		}

		public void StartListenServers()
		{
			var port = MMRS.Instance.Settings.Port;
			if (MMRS.Instance.Settings.AllowTcp)
			{
				StartTcp(port);
			}
		}

		private void StartTcp(int port)
		{
			try
			{
				_tcp = TcpServer.Start(port);
				TcpStatus = ListenerStatus.Running;
			}
			catch (FormatException e)
			{
				logger.Error(e, "Listener error: ");
				_tcp = null;
				TcpStatus = ListenerStatus.GeneralException;
			}
			catch (Exception e)
			{
				// This error code is the case treated as a busy port. The names of MediaMonkey
				// processes are logged to help find what holds the port; any other failure maps to
				// GeneralException.
				if (e is System.ComponentModel.Win32Exception win && win.ErrorCode == 10048)
				{
					logger.Error(e, "Port busy while starting listener.");
					logger.Debug("Relevant Processes: " + string.Join(", ", Process.GetProcesses().Where(p => p.ProcessName.ToLower().Contains("mediamonkey")).Select(p => p.ProcessName)));
					logger.Debug("Port: " + port);
					_tcp = null;
					TcpStatus = ListenerStatus.PortBusyException;
				}
				else
				{
					logger.Error(e, "Unknown failure while starting listener.");
					_tcp = null;
					TcpStatus = ListenerStatus.GeneralException;
				}
			}
		}
	}
}
