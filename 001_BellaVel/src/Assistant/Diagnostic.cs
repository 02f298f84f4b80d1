/*
 * Holds one analysis finding and formats it as "Code [Gravite] Message".
 */
namespace BellaVel.Assistant
{
    /// <summary>
    /// Un constat de l'analyse, avec sa gravité.
    /// </summary>
    public class Diagnostic
    {
        public string Code;
        public string Gravite;
        public string Message;

        public override string ToString() => $"{Code} [{Gravite}] {Message}";
    }
}
