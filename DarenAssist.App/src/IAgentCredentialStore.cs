/*
 * Contract for storing one key: check presence, read, save and delete it.
 */
namespace DarenAssist.App;

public interface IAgentCredentialStore
{
    bool HasKey { get; }
    string? ReadKey();
    void SaveKey(string value);
    void DeleteKey();
}
