/*
 * Stages a programmer session can be in, from initialization through ready, error and
 * disconnected.
 */
namespace YokogawaManager.Enums;

public enum NetImpressState
{
    Initialize,
    ChangeModel,
    CreateModel,
    LoadModel,
    LoadBuffer,
    VerifyBuffer,
    Ready,
    Error,
    Disconnected
}
