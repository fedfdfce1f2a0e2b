namespace MonoMod.Utils { }
