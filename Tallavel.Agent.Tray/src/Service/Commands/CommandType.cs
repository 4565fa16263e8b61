namespace Tallavel.Agent.Service.Commands
{
    /// <summary>
    /// Custom control codes the agent's service accepts; Windows allows 128 to 255 for these.
    /// </summary>
    public enum CommandType
    {
        SyncRequest = 128
    }
}
