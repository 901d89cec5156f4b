/*
 * Wraps one serial port with fixed 8-N-1 framing, a caller-chosen port name and a caller-chosen
 * baud rate, and exposes open, read-line, close and dispose operations. Open, Close and Dispose
 * catch exceptions and log them instead of throwing, while ReadLine lets them propagate. After
 * Dispose the port field is null, so IsOpen reports false and Open returns false. The static
 * GetComNames lists the serial ports present on the machine.
 */
using System;
using System.IO.Ports;

namespace LorreZo.Control
{
    /// <summary>
    /// 扫描设备
    /// </summary>
    public class ScanProvider
    {
        private SerialPort _serialPort;

        public ScanProvider(string portName, int baudRate)
        {
            this._serialPort = new SerialPort();
            // Construction only applies settings and does not open the port, so Open must be
            // called before ReadLine.
            this.RegisterSerialPort(portName, baudRate);
        }
        public string getPortName()
        {
            return this._serialPort.PortName;
        }
        public int getBaudRate()
        {
            return this._serialPort.BaudRate;
        }
        private void RegisterSerialPort(string portName, int baudRate)
        {
            this._serialPort.PortName = portName;
            this._serialPort.BaudRate = baudRate;
            // Only the name and baud rate come from the caller; the frame format is always 8 data
            // bits, one stop bit and no parity.
            this._serialPort.DataBits = 8;
            this._serialPort.StopBits = StopBits.One;
            this._serialPort.Parity = Parity.None;
        }

        /// <summary>
        /// 判断串口是否打开
        /// </summary>
        public bool IsOpen
        {
            get
            {
                // The null check covers the state after Dispose, when the field has been cleared.
                return this._serialPort != null && this._serialPort.IsOpen;
            }
        }

        /// <summary>
        /// 打开串口,成功返回true,失败返回false
        /// </summary>
        public bool Open()
        {
            try
            {
                if (this._serialPort == null)
                {
                    return this.IsOpen;
                }
                if (this._serialPort.IsOpen)
                {
                    // An already open port is closed and reopened, so calling Open twice restarts
                    // the connection instead of failing.
                    this.Close();
                }
                this._serialPort.Open();
                return this.IsOpen;
            }
            catch (Exception ex)
            {
                // A failure is logged with the port name and message, and the method returns false
                // instead of throwing.
                Service.LocalLog.ErrorLog("漏单打印串口打开异常 " + this._serialPort.PortName + ex.Message);
            }
            return false;
        }

        /// <summary>
        ///关闭串口
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.IsOpen)
                {
                    this._serialPort.Close();
                }
            }
            catch (Exception ex)
            {
                Service.LocalLog.ErrorLog("漏单打印串口关闭异常 " + this._serialPort.PortName + ex.Message);
            }
        }

        /// <summary>
        /// 读取一行数据
        /// </summary>
        /// <returns></returns>
        public string ReadLine()
        {
            // Blocks as SerialPort.ReadLine does; exceptions such as a closed port or a timeout
            // reach the caller.
            return this._serialPort.ReadLine();
        }

        /// <summary>
        /// 注销串口
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (this._serialPort == null)
                {
                    return;
                }
                if (this._serialPort.IsOpen)
                {
                    this.Close();
                }
                this._serialPort.Dispose();
                // Clearing the field makes later IsOpen calls return false and Open return false
                // without touching a disposed port.
                this._serialPort = null;
            }
            catch (Exception ex)
            {
                Service.LocalLog.ErrorLog("漏单打印串口注销串口异常 " + this._serialPort.PortName + ex.Message);
            }
        }

        /// <summary>
        /// 获取所有COM名字
        /// </summary>
        public static string[] GetComNames()
        {
            string[] portNames = null;
            try
            {
                portNames = SerialPort.GetPortNames();
            }
            catch (Exception e)
            {
                throw e;
            }
            return portNames;
        }
    }
}
