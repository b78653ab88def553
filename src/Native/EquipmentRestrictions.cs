/*
 * Decides when the current crest bars equipment edits and gives the message to show.
 */
namespace Cyrorix.Silksong.Native
{
    internal static class EquipmentRestrictions
    {
        /// <summary>
        /// Crest ids whose equipment stays fixed.
        /// </summary>
        internal static bool Forced(string crest) { return crest == "Cursed" || crest == "Cloakless"; }
        internal static bool ProtectProfile(PlayerData data)
        {
            return Forced(data.CurrentCrestID) || data.IsCurrentCrestTemp;
        }

        internal static string Reason(PlayerData data, ToolsActiveStates state, bool cursed)
        {
            // Checks run in order, so the cursed message comes first; an empty string means edits
            // are allowed.
            if (cursed || data.CurrentCrestID == "Cursed") return "El blasón maldito mantiene sus restricciones.";
            if (data.CurrentCrestID == "Cloakless") return "Recupera tus pertenencias para cambiar o reponer el equipo.";
            if (data.IsCurrentCrestTemp || state != ToolsActiveStates.Active) return "El equipo está reservado por una secuencia del juego.";
            return "";
        }
    }
}
