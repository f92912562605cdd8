namespace MusicManager.Application.Models;

/// <summary>
/// Metadados técnicos de um arquivo de áudio.
/// </summary>
/// <param name="Codec">Codec de áudio (ex: "MP3").</param>
/// <param name="BitrateKbps">Bitrate em kbps. Null se indisponível.</param>
/// <param name="SampleRateHz">Taxa de amostragem em Hz. Null se indisponível.</param>
/// <param name="Channels">Canais de áudio. Null se indisponível.</param>
/// <param name="ContainerFormat">Formato do container (ex: "MP3", "FLAC").</param>
/// <param name="FileSizeBytes">Tamanho em bytes. Null se indisponível.</param>
public sealed record AudioTechnicalInfo(
    string? Codec,
    int? BitrateKbps,
    int? SampleRateHz,
    int? Channels,
    string? ContainerFormat,
    long? FileSizeBytes);
