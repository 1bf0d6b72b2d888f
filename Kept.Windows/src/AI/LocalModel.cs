using System.Text.Json;
using Kept.Core;
using Microsoft.ML.OnnxRuntimeGenAI;

namespace Kept.Windows.AI;

/// <summary>
/// Runs AI Actions on this computer with an ONNX GenAI model folder that the user places in
/// %LOCALAPPDATA%\Kept\Model. The model is loaded once, on first use.
/// </summary>
internal static class LocalModel
{
    /// <summary>The longest answer, in tokens.</summary>
    private const int AnswerLimit = 1024;

    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Kept", "Model");
    private static readonly object gate = new();
    private static readonly CancellationTokenSource closing = new();
    private static OgaHandle? handle;
    private static Model? model;
    private static Tokenizer? tokenizer;

    /// <summary>
    /// The model's answer to the action's instruction on the input text. Throws
    /// InvalidOperationException, with the sentence to show, when no model is installed.
    /// </summary>
    internal static async Task<string> RunAsync(AIAction action, AIInput input, CancellationToken token)
    {
        // genai_config.json is what makes a folder an ONNX GenAI model.
        if (!File.Exists(Path.Combine(Folder, "genai_config.json")))
            throw new InvalidOperationException(
                @"No on-device model is installed. Put an ONNX GenAI model folder in %LOCALAPPDATA%\Kept\Model.");
        try { return await Task.Run(() => Generate(action, input, token), token); }
        catch (OnnxRuntimeGenAIException error)
        {
            // A damaged or unsupported model folder is said in a sentence too, not left to the log.
            throw new InvalidOperationException(@"The model in %LOCALAPPDATA%\Kept\Model couldn't run. " + error.Message, error);
        }
    }

    /// <summary>Stops a running answer and releases the model; called once at exit.</summary>
    internal static void Shutdown()
    {
        closing.Cancel();
        lock (gate)
        {
            tokenizer?.Dispose(); tokenizer = null;
            model?.Dispose(); model = null;
            handle?.Dispose(); handle = null;
        }
    }

    private static string Generate(AIAction action, AIInput input, CancellationToken token)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(token, closing.Token);
        // One answer at a time, so a second action doesn't double the memory the model needs.
        lock (gate)
        {
            stop.Token.ThrowIfCancellationRequested();
            handle ??= new OgaHandle();
            model ??= new Model(Folder);
            tokenizer ??= new Tokenizer(model);

            using var prompt = tokenizer.Encode(Prompt(tokenizer, action, input));
            using var settings = new GeneratorParams(model);
            settings.SetSearchOption("max_length", prompt[0].Length + AnswerLimit);
            using var generator = new Generator(model, settings);
            generator.AppendTokenSequences(prompt);
            var answer = new List<int>();
            while (answer.Count < AnswerLimit)
            {
                stop.Token.ThrowIfCancellationRequested();
                generator.GenerateNextToken();
                // The end-of-text token itself is not part of the answer.
                if (generator.IsDone()) break;
                answer.Add(generator.GetNextTokens()[0]);
            }
            return tokenizer.Decode(answer.ToArray()).Trim();
        }
    }

    private static string Prompt(Tokenizer tokenizer, AIAction action, AIInput input)
    {
        string system = action.Instruction + " Reply with the result only."
            + (input.Truncated ? " The text is the start of a longer text." : "");
        string messages = JsonSerializer.Serialize(new[]
        {
            new { role = "system", content = system },
            new { role = "user", content = input.Text },
        });
        // An empty template means the model's own chat template; a model without one gets a
        // plain prompt.
        try { return tokenizer.ApplyChatTemplate("", messages, "", true); }
        catch (OnnxRuntimeGenAIException) { return $"System: {system}\n\nUser: {input.Text}\n\nAssistant:"; }
    }
}
