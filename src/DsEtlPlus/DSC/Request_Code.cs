namespace DsEtlPlus.DSC
{
    /** 
     * Esta configuração define os códigos de requisição que será utilizado pelo sistema.
     */
    public enum Request_Code
    {
        Erro = -1,
        /// <summary>
        /// Zero is Wait, so default(Request_Code) reads as waiting.
        /// </summary>
        Wait = 0,
        Processing = 1,
        Completed = 2,
        Processed = 3,
        Killed = 4        
    }
}
