/*
 * Empty settings class the module registers; it holds no fields.
 */
namespace Celeste.Mod.galtatec;

public class galtatecModuleSettings : EverestModuleSettings {
}
