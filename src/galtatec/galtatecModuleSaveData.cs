/*
 * Empty save-data class the module registers; it holds no fields.
 */
namespace Celeste.Mod.galtatec;

public class galtatecModuleSaveData : EverestModuleSaveData {
}
