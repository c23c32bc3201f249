// Stand-in for Rhino (RhinoCommon): the command and plug-in base classes that the host runs.
namespace Rhino.Commands
{
    public enum RunMode { Interactive }

    public enum Result { Success, Cancel, Failure }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// Always Interactive here; Rhino also runs commands in Scripted mode.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}
