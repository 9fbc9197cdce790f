/*
 * Two-valued policy choosing between verifying at checkpoints and verifying after typing.
 */
namespace TypistCore;

public enum ContentVerificationPolicy
{
    Checkpoints,
    AfterTyping
}
