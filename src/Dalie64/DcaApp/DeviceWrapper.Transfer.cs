using System;

namespace Dalie64.DcaApp
{
    /// <summary>
    /// Upload of the channel configuration, name transfer and read-back of scenes, effects and
    /// templates.
    /// </summary>
    public partial class DeviceWrapper
    {
        public void Upload(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void ReadEcgNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void ReadGroupNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void ReadInputNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void ReadSceneNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void WriteEcgNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void WriteGroupNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void WriteInputNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void WriteSceneNames(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();

        public void ReadScenes(DeviceConnection theConnection, IProgressIndicator theIndicator, bool doOverwrite) => throw new NotImplementedException();

        public void ReadEffects(DeviceConnection theConnection, IProgressIndicator theIndicator, bool doOverwrite) => throw new NotImplementedException();

        public void ReadTemplates(DeviceConnection theConnection, IProgressIndicator theIndicator) => throw new NotImplementedException();
    }
}
