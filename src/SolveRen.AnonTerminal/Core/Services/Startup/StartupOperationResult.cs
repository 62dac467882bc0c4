/*
 * Immutable record pairing a startup step's success flag with a message and an optional exception.
 */
using System;

namespace SolveRen.AnonTerminal.Core.Services.Startup;

/// <summary>
/// Exception defaults to null when the caller omits it.
/// </summary>
public record StartupOperationResult(bool Success, string Message, Exception? Exception = null);
