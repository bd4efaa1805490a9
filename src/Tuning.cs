using System.Text.Json;
using GameSim;

namespace Client;

/// <summary>
/// Ajuste de valores em playtest sem recompilar. Na primeira execução cria um
/// <c>tuning.json</c> com os valores atuais de <see cref="SimConfig"/>. Depois disso,
/// editar o arquivo reaplica os valores na sim em cerca de 0.5s.
/// </summary>
public static class Tuning
{
    private static string _fileName = "tuning.json";
    private static DateTime _lastWrite;
    private static double _nextCheck;
    private static bool _enabled = true;

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public static void Init()
    {
        try
        {
            if (!File.Exists(_fileName))
            {
                // Se existe um tuning.json ao lado do executável, usa esse. Se não existe
                // em lugar nenhum, cria no diretório atual.
                string beside = Path.Combine(AppContext.BaseDirectory, "tuning.json");
                if (File.Exists(beside))
                    _fileName = beside;
                else
                {
                    try
                    {
                        File.WriteAllText(_fileName,
                            JsonSerializer.Serialize(SimConfig.Export(), JsonOpts));
                        Console.WriteLine($"[tuning] criado {Path.GetFullPath(_fileName)}");
                    }
                    catch
                    {
                        _enabled = false;
                        return; // JSON é só pra tuning – não derruba o jogo
                    }
                }
            }
            Load();
        }
        catch
        {
            _enabled = false; // ex.: path do CWD deste lançamento inválido
        }
    }

    public static void Poll(double totalSeconds)
    {
        // Once disabled, tuning stays off for the rest of the process.
        if (!_enabled || totalSeconds < _nextCheck) return;
        _nextCheck = totalSeconds + 0.5;
        try
        {
            // If the file is deleted, the last applied values stay in effect.
            if (!File.Exists(_fileName)) return;
            // Any change in timestamp reloads, including one that moves backwards.
            if (File.GetLastWriteTimeUtc(_fileName) == _lastWrite) return;
            Load();
        }
        catch
        {
            _enabled = false; // IO quebrado – desliga até reiniciar
        }
    }

    private static void Load()
    {
        // Only JSON errors are caught here; IO errors reach Init or Poll, which turn tuning off.
        try
        {
            // The timestamp is taken before reading, so a save that lands during the read changes
            // it again and triggers another reload.
            _lastWrite = File.GetLastWriteTimeUtc(_fileName);
            var dict = JsonSerializer.Deserialize<Dictionary<string, float>>(File.ReadAllText(_fileName));
            // A file holding only JSON null yields null; its timestamp is kept, so it is not
            // retried until the file changes.
            if (dict == null) return;
            SimConfig.Apply(dict);
            Console.WriteLine($"[tuning] recarregado ({dict.Count} valores)");
        }
        catch (JsonException e)
        {
            // JSON torto no meio do salvamento (ou editado errado) – zera o timestamp
            // pra que a próxima checagem tente ler o arquivo de novo.
            Console.WriteLine($"[tuning] json inválido, ignorando: {e.Message}");
            _lastWrite = default;
        }
    }
}
