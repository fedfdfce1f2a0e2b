// Stand-in for MonoMod: its utilities namespace, empty: nothing in it is called, a mod's using needs it.
namespace MonoMod.Utils { }
