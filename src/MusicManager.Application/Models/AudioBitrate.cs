/*
 * Bitrate choices: each CBR member's value equals its number, and VbrV0 is zero.
 */
namespace MusicManager.Application.Models;

public enum AudioBitrate
{
    Cbr128 = 128,
    Cbr192 = 192,
    Cbr256 = 256,
    Cbr320 = 320,
    VbrV0 = 0
}
