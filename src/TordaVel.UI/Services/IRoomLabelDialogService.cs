/*
 * Asks for a room name, starting from the current one, and returns a nullable string.
 */
namespace TordaVel.UI.Services;

public interface IRoomLabelDialogService
{
    string? PromptForRoomName(string currentName);
}
