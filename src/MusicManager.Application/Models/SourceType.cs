/*
 * Kinds of source: a local file, a remote URL or a stream.
 */
namespace MusicManager.Application.Models;

public enum SourceType
{
    LocalFile = 0,
    RemoteUrl = 1,
    Stream = 2
}
