/*
 * Immutable record carrying an error's context, message and log path.
 */
namespace PelbeTor.App.Infrastructure;

public sealed record AppErrorNotice(string Context, string Message, string LogPath);
