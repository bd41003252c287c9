namespace SteganographyOnlineCodec.Client.Services;

// Элемент пакетной очереди: входной файл и рассчитанный путь результата.
public sealed record FileJob(Guid Id, string InputPath, string OutputPath);
