namespace SolveRen.AnonTerminal.Core.Services.Firewall;

/// <summary>Firewall işleminin sonucu; Exception varsayılan olarak null.</summary>
public record FirewallOperationResult(bool Success, string Message, Exception? Exception = null);
