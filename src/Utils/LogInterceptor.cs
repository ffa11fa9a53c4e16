using Vintagestory.API.Common;

namespace RenriLia.Utils;

/// <summary>
/// Intercepts events logged by c#'s logger. Used for shader include preloading.
/// </summary>
public class LogInterceptor(ILogger l)
{
	private readonly ILogger _logger = l;
	public int LogCount { get; private set; }

	public EnumLogType LastLoggedType { get; private set; }

	public string LastLoggedMessage { get; private set; } = "";

	private int? _deactivateAfter;
	private int? _targetType;

	/// <summary>
	/// Resets LogCount on every activation; subscribing twice without Deactivate would make each
	/// entry counted twice.
	/// </summary>
	public void Activate(int? deactivateAfter = null, int? targetType = null)
	{
		LogCount = 0;
		_deactivateAfter = deactivateAfter;
		_targetType = targetType;
		_logger.EntryAdded += OnEventLogged;
	}

	public void Deactivate() => _logger.EntryAdded -= OnEventLogged;

	public void OnEventLogged(EnumLogType logType, string message, params object[] args)
	{
		// LogCount counts every entry, including those filtered out by the target type below.
		LogCount++;
		if (_targetType is not null && _targetType != (int)logType) return;
		LastLoggedType = logType;
		// Only a message with args is a format string; one without is taken as it is, braces too.
		LastLoggedMessage = args.Length > 0 ? string.Format(message, args) : message;

		if (_deactivateAfter is not null)
		{
			// Only entries matching the target type count down; with deactivateAfter 2, the second
			// matching entry unsubscribes.
			_deactivateAfter = _deactivateAfter - 1;
			if (_deactivateAfter is 0)
			{
				Deactivate();
			}
		}
	}
}
