/*
 * Runs "net view", asks each machine it lists over WMI for its IP-enabled network adapters, and
 * appends one line per new MAC address to the rich text box. That box is both the display and the
 * record searched for duplicates. The save button writes its text to ficPostes as plain text, so a
 * scan must run first for the file to hold entries.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Management;

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace RecupAdressesMac
{
	public class Fm_principal : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button bt_scanner;
		private System.Windows.Forms.Button bt_enregistrer;
		private System.Windows.Forms.RichTextBox rt_machines;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox tb_sessionGhost;
		private System.Windows.Forms.CheckBox cb_clientDhcp;
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Fixed output path used by the save handler.
		/// </summary>
		private string ficPostes="c:\\postes.txt";
		public Fm_principal()
		{
			//
			// Requis pour la prise en charge du Concepteur Windows Form
			//
			InitializeComponent();
		}

		/// <summary>
		/// Nettoyage des ressources utilisées.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Code généré par le Concepteur Windows Form
		/// <summary>
		/// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
		/// le contenu de cette méthode avec l'éditeur de code.
		/// </summary>
		private void InitializeComponent()
		{
			this.bt_scanner = new System.Windows.Forms.Button();
			this.bt_enregistrer = new System.Windows.Forms.Button();
			this.rt_machines = new System.Windows.Forms.RichTextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.tb_sessionGhost = new System.Windows.Forms.TextBox();
			this.cb_clientDhcp = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// bt_scanner
			// 
			this.bt_scanner.Location = new System.Drawing.Point(429, 10);
			this.bt_scanner.Name = "bt_scanner";
			this.bt_scanner.Size = new System.Drawing.Size(120, 23);
			this.bt_scanner.TabIndex = 0;
			this.bt_scanner.Text = "Scanner le réseau";
			this.bt_scanner.Click += new System.EventHandler(this.bt_scanner_Click);
			// 
			// bt_enregistrer
			// 
			this.bt_enregistrer.Location = new System.Drawing.Point(557, 10);
			this.bt_enregistrer.Name = "bt_enregistrer";
			this.bt_enregistrer.Size = new System.Drawing.Size(152, 23);
			this.bt_enregistrer.TabIndex = 1;
			this.bt_enregistrer.Text = "Créer le fichier d\'adresses";
			this.bt_enregistrer.Click += new System.EventHandler(this.bt_enregistrer_Click);
			// 
			// rt_machines
			// 
			this.rt_machines.Location = new System.Drawing.Point(8, 40);
			this.rt_machines.Name = "rt_machines";
			this.rt_machines.Size = new System.Drawing.Size(704, 400);
			this.rt_machines.TabIndex = 2;
			this.rt_machines.Text = "";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(134, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(91, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "Session GHOST :";
			// 
			// tb_sessionGhost
			// 
			this.tb_sessionGhost.Location = new System.Drawing.Point(231, 11);
			this.tb_sessionGhost.Name = "tb_sessionGhost";
			this.tb_sessionGhost.Size = new System.Drawing.Size(84, 20);
			this.tb_sessionGhost.TabIndex = 4;
			// 
			// cb_clientDhcp
			// 
			this.cb_clientDhcp.AutoSize = true;
			this.cb_clientDhcp.Location = new System.Drawing.Point(12, 13);
			this.cb_clientDhcp.Name = "cb_clientDhcp";
			this.cb_clientDhcp.Size = new System.Drawing.Size(89, 17);
			this.cb_clientDhcp.TabIndex = 5;
			this.cb_clientDhcp.Text = "clients DHCP";
			this.cb_clientDhcp.UseVisualStyleBackColor = true;
			// 
			// Fm_principal
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(720, 453);
			this.Controls.Add(this.cb_clientDhcp);
			this.Controls.Add(this.tb_sessionGhost);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.rt_machines);
			this.Controls.Add(this.bt_enregistrer);
			this.Controls.Add(this.bt_scanner);
			this.Name = "Fm_principal";
			this.Text = "Récupération des adresses MAC";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Point d'entrée principal de l'application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Fm_principal());
		}

		private void bt_scanner_Click(object sender, System.EventArgs e)
		{
			string machineAddress="";
			Cursor = Cursors.WaitCursor;
			rt_machines.Clear();
			ProcessStartInfo psi=new ProcessStartInfo("net.exe","view");
			psi.CreateNoWindow = true;
			psi.RedirectStandardOutput=true;
			psi.UseShellExecute=false;
			Process procExec=new Process();
			procExec.StartInfo=psi;
			procExec.Start();
			string s=procExec.StandardOutput.ReadToEnd();
			StringReader sr=new StringReader(s);
			string mach=sr.ReadLine();
			int fin=0;
			while (mach!=null) 
			{
				if (mach.Length>2) 
				{
					// Only output lines starting with two backslashes name machines, so headers,
					// separators and short lines are skipped.
					if (mach[0]=='\\' && mach[1]=='\\') 
					{
						fin=rt_machines.Text.IndexOf(mach);
						if (fin==-1) 
						{
							// Any exception for one machine is discarded, and the loop moves on to
							// the next output line.
							try 
							{
								mach=mach.Substring(2);
								mach=mach.Trim();
								// The name has its two backslashes removed and is trimmed, e.g.
								// "\\PC01   " becomes "PC01", giving the scope \\PC01\root\cimv2.
								ManagementScope ms = new ManagementScope(@"\\" + mach + @"\root\cimv2");
								string queryString = @"select * from Win32_NetworkAdapterConfiguration where IPEnabled=true";
								ObjectQuery query = new ObjectQuery(queryString);
								ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, query);
								ManagementObjectCollection adapterCollection = searcher.Get();
								foreach (ManagementObject adapter in adapterCollection)
								{
									// An adapter is skipped when its MAC string, as returned,
									// already occurs in the box text.
									if (rt_machines.Text.IndexOf(adapter["MACAddress"].ToString())==-1) 
									{
										// si l'option client DHCP est cochee on reinitialise l'adresse IP
										if (cb_clientDhcp.Checked) 
										{
											machineAddress="0.0.0.0";
										}
										else 
										{
											// Only the first entry of the adapter's IPAddress
											// array is kept.
											machineAddress=((String[])adapter["IPAddress"])[0];
										}
										rt_machines.AppendText(adapter["MACAddress"].ToString().ToUpper()+'/'+machineAddress+'/'+mach+'/'+tb_sessionGhost.Text+Environment.NewLine);
									}									
								}
							}		
							catch (Exception) 
							{
							}
						}
					}
				}
				mach=sr.ReadLine();
			}
			sr.Close();
			Cursor=Cursors.Default;
		}

		private void bt_enregistrer_Click(object sender, System.EventArgs e)
		{
			rt_machines.SaveFile(ficPostes,RichTextBoxStreamType.PlainText);
		}
	}
}
