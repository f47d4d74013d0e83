/*
 * Same command holder as the Venice5 one, except the system and command enums are named without a
 * Venice5Slave qualifier.
 */
namespace DABRadio.Venice7Slave
{
    public class ModuleCommand
    {
        private byte _System;
        private byte _Command;
        private byte[] _data;

        public ModuleCommand(ModuleSystems system, ModuleCommands command, params byte[] data)
        {
            _System = (byte)system;
            _Command = (byte)command;
            // The params array is stored as is, so it is empty when no payload bytes are given.
            _data = data;
        }

        public byte System
        {
            get { return _System; }
        }
        public byte Command
        {
            get { return _Command; }
        }
        public byte[] Data
        {
            get { return _data; }
        }
    }
}
