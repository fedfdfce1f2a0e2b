/*
 * Empty session class the module registers; it holds no fields.
 */
namespace Celeste.Mod.galtatec;

public class galtatecModuleSession : EverestModuleSession {
}
