// Stand-in for the game's native functions as RAGE Plugin Hook serves them: by name, only those
// EntryPoint.cs calls, acting on the stand-in world. The renderer is not rebuilt: lights drawn in a
// frame are kept for the host's status command. An unknown native is an error.
using System;
using System.Dynamic;

namespace Rage.Native
{
    public static class NativeFunction
    {
        public static readonly dynamic Natives = new NativeCaller();
    }

    internal class NativeCaller : DynamicObject
    {
        private static Vector3 VectorAt(object[] args, int first)
        {
            return new Vector3(Convert.ToSingle(args[first]), Convert.ToSingle(args[first + 1]), Convert.ToSingle(args[first + 2]));
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            switch (binder.Name)
            {
                case "GET_CLOCK_HOURS":
                    result = World.hour;
                    break;
                case "GET_CLOCK_DAY_OF_MONTH":
                    result = World.dayOfMonth;
                    break;
                case "REQUEST_MODEL":
                    World.loadedModels.Add(Convert.ToUInt32(args[0]));
                    break;
                case "HAS_MODEL_LOADED":
                    result = World.loadedModels.Contains(Convert.ToUInt32(args[0]));
                    break;
                case "SET_ENTITY_VISIBLE":
                    ((Entity)args[0]).visible = (bool)args[1];
                    break;
                case "SET_ENTITY_COLLISION":
                    break;
                case "SET_ENTITY_HEADING":
                    ((Entity)args[0]).heading = Convert.ToSingle(args[1]);
                    break;
                case "APPLY_FORCE_TO_ENTITY":
                    // The force moves the entity for the length of one frame.
                    Entity entity = (Entity)args[0];
                    Vector3 force = VectorAt(args, 2);
                    entity.Position = Vector3.Lerp(entity.Position, entity.Position + force, Program.FrameMs / 1000f);
                    break;
                case "IS_ENTITY_PLAYING_ANIM":
                    result = ((Ped)args[0]).Tasks.animation == args[1] + "/" + args[2];
                    break;
                case "DRAW_SPOT_LIGHT":
                    Game.lights.Add("spot light at " + VectorAt(args, 0) + " color " + args[6] + " " + args[7] + " " + args[8]);
                    break;
                case "DRAW_LIGHT_WITH_RANGE":
                    Game.lights.Add("light at " + VectorAt(args, 0) + " color " + args[3] + " " + args[4] + " " + args[5]);
                    break;
                default:
                    throw new MissingMethodException("The native " + binder.Name + " is not served by this stand-in.");
            }
            return true;
        }
    }
}
