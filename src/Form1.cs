/*
 * Reads serial port settings from the first row of xitongcanshu, opens the port and hides the
 * window in the tray. Each batch of text the port delivers is cut up at fixed character positions
 * into a three-character test number and one or two item and result pairs. Each pair is stored in
 * jieguobiao, inserted or overwritten for today's date. For the same test number, the row in
 * huanzheluru is marked as having a result.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace jieshou
{
    public class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        private SerialPort m_SerialPort;
        string PortName = "";
        int PortBTL;//血凝波特率
        int PortSJW;//血凝数据位
        bool isminico = false;
        private System.Windows.Forms.Button button1;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The columns yi, er and si supply the port name, baud rate and data bits; an empty
        /// xitongcanshu table makes Rows[0] throw before the port exists.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            DataTable dt = DBlink.Select("select * from xitongcanshu");
            PortName = dt.Rows[0]["yi"].ToString();
            PortBTL = Convert.ToInt32(dt.Rows[0]["er"].ToString());
            PortSJW = Convert.ToInt32(dt.Rows[0]["si"].ToString());
            // Only the name is set here; button1_Click applies the remaining settings just before
            // Open.
            m_SerialPort = new SerialPort(PortName);
            WindowState = FormWindowState.Minimized;
            // Called while button1 is still enabled, so a failed open at start-up shows the
            // message box; disabling the button afterwards silences later failures.
            button1_Click(sender, e);
            button1.Enabled = false;
        }

        /// <summary>
        /// 查询串口，初始化串口，打开串口
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // With no serial port on the machine at all, the program shows the message and quits
            // instead of trying the configured name.
            var portNames = SerialPort.GetPortNames();
            if (portNames.Length == 0)
            {
                MessageBox.Show("机器端口故障，请检查端口！", "信息提示！", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Application.Exit();
                Application.ExitThread();
                return;
            }
            // Each call subscribes the handler once more.
            m_SerialPort.DataReceived += new SerialDataReceivedEventHandler(m_SerialPort_DataReceived);
            if (!m_SerialPort.IsOpen)
            {
                // If Open throws at the start, the port stays closed and the user is told to check it.
                try
                {
                    // Baud rate and data bits come from xitongcanshu, while one stop bit and no
                    // parity are fixed.
                    m_SerialPort.PortName = PortName;
                    m_SerialPort.BaudRate = PortBTL;
                    m_SerialPort.StopBits = StopBits.One;//停止位
                    m_SerialPort.DataBits = PortSJW;
                    m_SerialPort.Parity = Parity.None;
                    m_SerialPort.Open();
                }
                catch
                {
                    // The button is enabled only at the start. Mono raises Load again when the tray
                    // brings the window back, and that finds the port still held by this program.
                    if (button1.Enabled)
                    {
                        MessageBox.Show("机器端口故障，请检查端口！", "信息提示！", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }

            }
        }

        /// <summary>
        /// 接收数据并保存结果
        /// </summary>
        private void m_SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // SerialPort raises DataReceived on a background thread, so this wait holds up only
            // that thread. Text arriving after ReadExisting raises a new event and is parsed as a
            // separate frame.
            Thread.Sleep(1500);//协议解析并没有发出数据，续上一秒，故睡眠一下
            StringBuilder frame = new StringBuilder();
            // Upper-casing makes the item code checks below match lower-case input too.
            frame.Append(m_SerialPort.ReadExisting().ToUpper());
            // Positions up to 102 are read below, so shorter text is dropped, and it is lost
            // because ReadExisting has already consumed it.
            if (frame.Length < 103)
            {
                return;
            }
            //保存日期
            string riqi = frame[9].ToString() + frame[10].ToString() + frame[11].ToString() + frame[12].ToString() + "/" +
                frame[15].ToString() + frame[16].ToString() + "/" + frame[19].ToString() + frame[20].ToString() + " " +
                frame[27].ToString() + frame[28].ToString() + frame[29].ToString() + frame[30].ToString() + frame[31].ToString() + frame[32].ToString() + frame[33].ToString() + frame[34].ToString();
            // Characters 50 to 52 form the test number that keys both tables; Trim later removes
            // padding spaces.
            string jianyanhao = frame[50].ToString() + frame[51].ToString() + frame[52].ToString();
            //初始化项目、结果
            string xm1 = "", jg1 = "", xm2 = "", jg2 = "";

            // " PT " at positions 85 to 88 carries two items. PT's result is at 96 to 102, and a
            // second item name at 117 to 119 has its result at 126 to 132, so at least 133
            // characters are needed.
            if (frame[85].ToString() == " " && frame[86].ToString() == "P" && frame[87].ToString() == "T" && frame[88].ToString() == " ")
            {
                if (frame.Length < 133)
                {
                    return;
                }
                xm1 = frame[86].ToString() + frame[87].ToString();
                jg1 = frame[96].ToString() + frame[97].ToString() + frame[98].ToString() + frame[99].ToString() +
                    frame[100].ToString() + frame[101].ToString() + frame[102].ToString();
                xm2 = frame[117].ToString() + frame[118].ToString() + frame[119].ToString();
                jg2 = frame[126].ToString() + frame[127].ToString() + frame[128].ToString() + frame[129].ToString() +
                    frame[130].ToString() + frame[131].ToString() + frame[132].ToString();
            }
            // For APTT all four characters form the item name, while PT and TT drop the
            // surrounding spaces.
            if (frame[85].ToString() == "A" && frame[86].ToString() == "P" && frame[87].ToString() == "T" && frame[88].ToString() == "T")
            {
                xm1 = frame[85].ToString() + frame[86].ToString() + frame[87].ToString() + frame[88].ToString();
                jg1 = frame[96].ToString() + frame[97].ToString() + frame[98].ToString() + frame[99].ToString() +
                    frame[100].ToString() + frame[101].ToString() + frame[102].ToString();
            }
            if (frame[85].ToString() == " " && frame[86].ToString() == "T" && frame[87].ToString() == "T" && frame[88].ToString() == " ")
            {
                xm1 = frame[86].ToString() + frame[87].ToString();
                jg1 = frame[96].ToString() + frame[97].ToString() + frame[98].ToString() + frame[99].ToString() +
                    frame[100].ToString() + frame[101].ToString() + frame[102].ToString();
            }
            // Here xm1 keeps its leading space (" FIB"); it is trimmed to "FIB" only when written.
            if (frame[85].ToString() == " " && frame[86].ToString() == "F" && frame[87].ToString() == "I" && frame[88].ToString() == "B")
            {
                xm1 = frame[85].ToString() + frame[86].ToString() + frame[87].ToString() + frame[88].ToString();
                jg1 = frame[96].ToString() + frame[97].ToString() + frame[98].ToString() + frame[99].ToString() +
                    frame[100].ToString() + frame[101].ToString() + frame[102].ToString();
            }
            // A frame with none of the four item codes has no result to save.
            if (xm1 == "")
            {
                return;
            }
            // The date bounds are Jet literals between # marks. They use strict comparisons, so a
            // time of exactly 00:00:00 or 23:59:59 is not matched. OleDb parameters bind by
            // position, so their order must follow the order of the ? marks.
            if (DBlink.Select("select * from jieguobiao where jianyanhao=? and xiangmu=?" +
                " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                new OleDbParameter("@xiangmu", xm1.Trim())).Rows.Count == 0)
            {
                // The insert supplies no column list, so it depends on jieguobiao's column order:
                // number, item, result, time. The time is DateTime.Now in the current culture's
                // default string format.
                DBlink.Execute("insert into jieguobiao values(?,?,?,'" +
                   DateTime.Now + "')",
                   new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                   new OleDbParameter("@xiangmu", xm1.Trim()),
                   new OleDbParameter("@jieguo", jg1.Trim()));
                // Today's patient entry with this test number is flagged as having a result, in
                // both the insert and the update branch.
                DBlink.Execute("update huanzheluru set shifouchujieguo='已出结果' where jyh=?" +
                    " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                    "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                    new OleDbParameter("@jyh", jianyanhao.Trim()));
            }
            else
            {
                // The parameters are given as result, number, item to match the order of the ?
                // marks in the SET and WHERE parts.
                DBlink.Execute("update jieguobiao set jieguo=? where jianyanhao=? and xiangmu=?" +
                " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                    new OleDbParameter("@jieguo", jg1.Trim()),
                    new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                    new OleDbParameter("@xiangmu", xm1.Trim()));
                DBlink.Execute("update huanzheluru set shifouchujieguo='已出结果' where jyh=?" +
                    " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                    "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                    new OleDbParameter("@jyh", jianyanhao.Trim()));
            }
            // Only PT frames carry a second item. It gets the same insert-or-overwrite for today,
            // but the huanzheluru flag is not set again.
            if (xm1 == "PT")
            {
                if (DBlink.Select("select * from jieguobiao where jianyanhao=? and xiangmu=?" +
                " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                    new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                    new OleDbParameter("@xiangmu", xm2.Trim())).Rows.Count == 0)
                {
                    DBlink.Execute("insert into jieguobiao values(?,?,?,'" +
                       DateTime.Now + "')",
                       new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                       new OleDbParameter("@xiangmu", xm2.Trim()),
                       new OleDbParameter("@jieguo", jg2.Trim()));
                }
                else
                {
                    DBlink.Execute("update jieguobiao set jieguo=? where jianyanhao=? and xiangmu=?" +
                    " and shijian>#" + DateTime.Now.ToString("yyyy-MM-dd 00:00:00") +
                    "# and shijian<#" + DateTime.Now.ToString("yyyy-MM-dd 23:59:59") +
                "#",
                        new OleDbParameter("@jieguo", jg2.Trim()),
                        new OleDbParameter("@jianyanhao", jianyanhao.Trim()),
                        new OleDbParameter("@xiangmu", xm2.Trim()));
                }
            }
        }

        /// <summary>
        /// ShowInTaskbar is false only after Form1_Resize has hidden the form, so this restores the
        /// window only from the tray; it stays out of the taskbar.
        /// </summary>
        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (ShowInTaskbar == false)
            {
                this.notifyIcon1.Visible = true;
                this.ShowInTaskbar = false;
                this.Show();
                this.Activate();
                WindowState = FormWindowState.Normal;
            }
        }

        private void notifyIcon1_MouseMove(object sender, MouseEventArgs e)
        {
            // The tooltip is set again on every mouse move over the icon.
            this.notifyIcon1.Text = String.Format("曼特诺凝血管理系统接收程序");
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            // Minimizing, including the minimize done in Form1_Load, hides the form and leaves
            // only the tray icon as the way back.
            if (this.WindowState == FormWindowState.Minimized)
            {
                isminico = true;
                this.notifyIcon1.Visible = true;
                this.Hide();
                this.ShowInTaskbar = false;
            }
        }

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            // components holds the designer-created serialPort1 and notifyIcon1. m_SerialPort is
            // not in it, so it is not disposed here.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.button1 = new System.Windows.Forms.Button();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(12, 12);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(228, 28);
            this.button1.TabIndex = 0;
            this.button1.Text = "接收";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseDoubleClick);
            this.notifyIcon1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseMove);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(252, 53);
            this.Controls.Add(this.button1);
            this.Name = "Form1";
            this.Text = "曼特诺血凝接收";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Resize += new System.EventHandler(this.Form1_Resize);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
