/*
 * Runs at each boot as a state machine driven by the first line of etat.txt, so a freshly imaged
 * workstation is configured across several restarts. In state "ghostee" it restores boot.ini and
 * matches an IP-enabled adapter's MAC against postes.txt to set a static address or DHCP. It then
 * renames the machine, records "okNomEtAdrIP" and starts a reboot. In state "okNomEtAdrIP" it
 * joins the domain named in param.txt, opens two UDP firewall ports, deletes param.txt, writes
 * Winlogon defaults, records "ok" and calls the shutdown tool again. Any exception inside the try
 * is written to erreur.txt, and param.txt is deleted.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace ConfigPoste
{
    class Principal
    {
        [STAThread]
        static void Main(string[] args)
        {
            // UDP ports opened in the firewall near the end; numPortGestion is opened first, under
            // the rule name admPoste1.
            int numPortService = 65402;
            int numPortGestion = 65400;
            string cheminParam = @"c:\config\param.txt";
            string cheminPostes = @"c:\config\postes.txt";
            string cheminEtat = @"c:\config\etat.txt";
            string cheminErreur = @"c:\config\erreur.txt";
            string cheminBootOk = @"c:\config\boot.ok";
            string cheminShutdown = @"c:\config\shutdown.exe";
 
            // Opened before the try, so an exception while opening etat.txt is not handled by the
            // catch below.
            StreamReader fluxEtat = new StreamReader(cheminEtat);
            StreamWriter fluxSortie;
            try
            {
                // When the value is "ok", Main does nothing. Any other value, including null from
                // an empty file, first reads param.txt and then picks a branch in the switch.
                string etat = fluxEtat.ReadLine();
                fluxEtat.Close();
                if (etat != "ok")
                {
                    // Recupérer les param passés par ghost
                    fluxEtat = new StreamReader(cheminParam);
                    // param.txt is read by position, six lines in this order: domain name, local
                    // admin user and password, domain admin user and password, subnet mask.
                    // Missing lines come back as null.
                    string nomNetBios = fluxEtat.ReadLine();
                    string admLocal = fluxEtat.ReadLine();
                    string mdpLocal = fluxEtat.ReadLine();
                    string nomAdmDom = fluxEtat.ReadLine();
                    string mdpAdmDom = fluxEtat.ReadLine();
                    string masqueSousReseau = fluxEtat.ReadLine();
                    fluxEtat.Close();

                    switch (etat)
                    {
                        case "ghostee":
                            // Overwrites c:\boot.ini with the prepared copy before the network and
                            // naming steps.
                            File.Copy(cheminBootOk, @"c:\boot.ini", true);
                            
                            // Récupérer correspondance MAC/IP/NomNetBios à partir du fichier de postes
                            Hashtable hMacAdrIP = new Hashtable();
                            Hashtable hMacNom = new Hashtable();
                            fluxEtat = new StreamReader(cheminPostes);
                            string correspondance = fluxEtat.ReadLine();
                            // Each line of postes.txt is MAC/IP/name split on '/'. A line with
                            // fewer than three fields throws IndexOutOfRangeException, and a
                            // repeated MAC throws ArgumentException from Hashtable.Add; both end
                            // up in erreur.txt.
                            while (correspondance != null)
                            {
                                string[] valeurs = correspondance.Split('/');
                                //correspondance : "MACAdr/AdrIP/NomNetBios"
                                hMacAdrIP.Add(valeurs[0], valeurs[1]);
                                hMacNom.Add(valeurs[0], valeurs[2]);
                                correspondance = fluxEtat.ReadLine();
                            }
                            fluxEtat.Close();

                            // Configuration réseau
                            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");

                            // NomNetbios associé à la MacAdr
                            string nomAssocie = "";
                            // IP associée à la MacAdr
                            string ipAssociee = "";

                            // Pour chaque interface réseau activée
                            ObjectQuery query = new ObjectQuery("select * from Win32_NetworkAdapterConfiguration where IPEnabled=true");
                            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                            ManagementObjectCollection objs = searcher.Get();
                            foreach (ManagementObject resultats in objs)
                            {
                                
                                // Lookups use the upper-cased WMI MAC, which is colon-separated
                                // (e.g. 00:1A:2B:3C:4D:5E), so postes.txt keys must be written the
                                // same way. An unknown MAC yields null and the adapter is skipped.
                                nomAssocie = (string)hMacNom[resultats["MACAddress"].ToString().ToUpper()];
                                // Si MAC trouvée dans les postes à ajouter
                                if (nomAssocie != null)
                                {
                                    // L'associer à l'IP correspondante
                                    ipAssociee = (string)hMacAdrIP[resultats["MACAddress"].ToString().ToUpper()];

                                    if (ipAssociee == "0.0.0.0")
                                    {
                                        // Activer le DHCP
                                        ManagementBaseObject enableDHCP = resultats.GetMethodParameters("EnableDHCP");
                                        resultats.InvokeMethod("EnableDHCP", enableDHCP, null);
                                    }
                                    else
                                    {
                                        // Configurer IP/Masque
                                        ManagementBaseObject newIP = resultats.GetMethodParameters("EnableStatic");
                                        newIP["IPAddress"] = new string[] { ipAssociee };
                                        // The single mask from param.txt is applied to every
                                        // static address.
                                        newIP["SubnetMask"] = new string[] { masqueSousReseau }; // 255.255.255.0
                                        resultats.InvokeMethod("EnableStatic", newIP, null);
                                    }
                                    // Stops at the first adapter whose MAC is listed, so at most
                                    // one adapter is configured and nomAssocie keeps that
                                    // adapter's name for the rename below.
                                    break;
                                }
                            }
                            
                            // Nommer le poste
                            query = new ObjectQuery("select * from Win32_ComputerSystem");
                            searcher = new ManagementObjectSearcher(scope, query);
                            objs = searcher.Get();
                            foreach (ManagementObject o in objs)
                            {
                                // Rename takes effect at the next restart, which the reboot at the
                                // end of this branch provides. The call is authorized with the
                                // local admin account from param.txt.
                                ManagementBaseObject objRename = o.GetMethodParameters("Rename");
                                objRename["Name"] = nomAssocie;
                                objRename["Password"] = mdpLocal;
                                objRename["UserName"] = admLocal;
                                o.InvokeMethod("Rename", objRename, null);
                            }

                            // Ecrire dans le fichier état "okNomEtAdrIP"
                            fluxSortie = new StreamWriter(cheminEtat,false);
                            fluxSortie.Write("okNomEtAdrIP");
                            fluxSortie.Close();

                            // Arrêt machine
                            arreterMachine(cheminShutdown, true);

                            // Returns here, so the firewall, registry and final-state steps run
                            // only on the later boot that performs the domain join.
                            return;

                        case "okNomEtAdrIP":
                            // Permettre ajout au domaine
                            scope = new ManagementScope(@"\\.\root\cimv2");
                            query = new ObjectQuery("select * from Win32_ComputerSystem");
                            searcher = new ManagementObjectSearcher(scope, query);
                            objs = searcher.Get();
                            foreach (ManagementObject o in objs)
                            {
                                    ManagementBaseObject joinDomainOrWorkgroup = o.GetMethodParameters("JoinDomainOrWorkgroup");
                                    joinDomainOrWorkgroup["AccountOU"] = null;
                                    // FJoinOptions 3 combines the join-domain flag (1) and the
                                    // create-account flag (2), so the computer account is created
                                    // in the domain during the join.
                                    joinDomainOrWorkgroup["FJoinOptions"] = 3;
                                    joinDomainOrWorkgroup["Name"] = nomNetBios;
                                    joinDomainOrWorkgroup["Password"] = mdpAdmDom;
                                    joinDomainOrWorkgroup["UserName"] = nomAdmDom;
                                    ManagementBaseObject retour = o.InvokeMethod("JoinDomainOrWorkgroup", joinDomainOrWorkgroup, null);
                                    // Ajout refusé (mot de passe, contrôleur injoignable) : erreur, l'état reste okNomEtAdrIP
                                    if ((uint)retour["ReturnValue"] != 0)
                                    {
                                        // The exception reaches the catch below, which logs it and
                                        // also deletes param.txt.
                                        throw new Exception("Ajout au domaine " + nomNetBios + " impossible, code " + retour["ReturnValue"]);
                                    }
                            }
                            break;

                        default:
                            return;
                    }
              
                    // Autoriser ports 65400 et 65402 pour le logiciel d'admin 
                    ProcessStartInfo data = new ProcessStartInfo("netsh", " firewall add portopening UDP " + numPortGestion + " admPoste1");
                    data.CreateNoWindow = true;
                    data.UseShellExecute = false;
                    Process autoriser = new Process();
                    autoriser.StartInfo = data;
                    autoriser.Start();
                    autoriser.WaitForExit();

                    data = new ProcessStartInfo("netsh", " firewall add portopening UDP " + numPortService + " admPoste2");
                    data.CreateNoWindow = true;
                    data.UseShellExecute = false;
                    autoriser = new Process();
                    autoriser.StartInfo = data;
                    autoriser.Start();
                    autoriser.WaitForExit();

                    // Effacer fichier param.txt
                    File.Delete(cheminParam);

                    // Définir les paramètres de connexion par défaut sur le domaine
                    RegistryKey rkey = Registry.LocalMachine.OpenSubKey("SOFTWARE", true).OpenSubKey("Microsoft", true).OpenSubKey("Windows NT", true).OpenSubKey("CurrentVersion").OpenSubKey("Winlogon", true);
                    rkey.SetValue("AutoAdminLogon", "0");
                    rkey.SetValue("DefaultPassword", "???");
                    rkey.SetValue("DefaultUserName", "???");
                    rkey.SetValue("DefaultDomainName", nomNetBios);

                    // Définir l'état a "ok"
                    fluxSortie = new StreamWriter(cheminEtat,false);
                    // Once "ok" is stored, every later boot stops right after reading etat.txt.
                    fluxSortie.Write("ok");
                    fluxSortie.Close();

                    // Arrêt machine
                    arreterMachine(cheminShutdown, false);
                }
            }

            catch (Exception e)
            {
                // Overwrites erreur.txt, so only the latest error is kept; etat.txt is not
                // rewritten here.
                fluxSortie = new StreamWriter(cheminErreur, false);
                fluxSortie.Write("Erreur : " + e.ToString());
                fluxSortie.Close();
                fluxEtat.Close();
                // Because param.txt is removed on failure too, a later run that reaches the param
                // read fails until the file is supplied again.
                File.Delete(cheminParam);
            }
        }

        /// <summary>
        /// Starts the shutdown tool with " -r -f" when reboot is true and " -u -f" otherwise. It
        /// returns as soon as the process starts, without waiting, and Main ends right after.
        /// </summary>
        private static void arreterMachine(string cheminShutdown, bool reboot)
        {
            Process arreterMachine = new Process();
            ProcessStartInfo data;
            if (reboot)
            {
                data = new ProcessStartInfo(cheminShutdown, " -r -f");                
            }
            else
            {
                data = new ProcessStartInfo(cheminShutdown, " -u -f");
            }
            data.CreateNoWindow = true;
            data.UseShellExecute = false;
            arreterMachine.StartInfo = data;
            arreterMachine.Start();
            return;
        }
    }    
}
