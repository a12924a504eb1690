/*
 * Extends SerialPort so that opening stops the underlying stream's finalizer from running, and
 * disposal re-enables it before the base class disposes the port.
 */
using System;
using System.IO.Ports;


namespace PelnoNor
{
public class FixedSerialPort:SerialPort
    {

        public FixedSerialPort(string portName, int baud, Parity parity, int dataBits, StopBits stopBits)
        :base( portName,  baud,  parity,  dataBits,  stopBits) { }
        
        

        /// <summary>
        /// Hides SerialPort.Open, so it runs only through a FixedSerialPort reference; any
        /// exception from opening is swallowed, so callers must check IsOpen to learn whether it
        /// worked.
        /// </summary>
        public new void Open()
        {
            try
            {
                base.Open();
                GC.SuppressFinalize(base.BaseStream);
            }
            catch (Exception) { }
        }

        public new void Dispose()
        {
            Dispose(true); // true: safe to free managed resources
        }
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && Container != null)
                {
                    Container.Dispose();
                }

                try
                {
                    // Undoes the SuppressFinalize from Open; errors here are ignored so
                    // base.Dispose still runs.
                    GC.ReRegisterForFinalize(base.BaseStream);
                }
                catch (Exception) { }
                Console.WriteLine("Dispose");

                //do whatever your base class does
                base.Dispose(disposing);
            }
            catch(Exception){}
        }


            
    }
}
