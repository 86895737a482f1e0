// Remplaçant de WMI (System.Management) des postes, pour Mono : seuls les membres qu'appellent
// ConfigPoste et RecupAdressesMac. Les machines sont les fichiers wmi/NOM.txt du dossier de travail
// (wmi/localhost.txt pour \\.\root\cimv2) ; chaque ligne est une instance :
// « Classe Propriété=Valeur ... », IPAddress et IPSubnet en listes séparées par des virgules.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementScope
	{
		internal string machine;

		public ManagementScope(string path)
		{
			// \\MACHINE\root\cimv2 ; « . » est la machine locale
			machine = path.TrimStart('\\').Split('\\')[0];
			if (machine == ".")
			{
				machine = "localhost";
			}
		}
	}

	public class ObjectQuery
	{
		internal string requete;

		public ObjectQuery(string requete)
		{
			this.requete = requete;
		}
	}

	public class InvokeMethodOptions
	{
	}

	public class ManagementObjectSearcher
	{
		private ManagementScope scope;
		private ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			string fichier = Path.Combine("wmi", scope.machine + ".txt");
			if (!File.Exists(fichier))
			{
				// machine éteinte ou absente
				throw new COMException("Le serveur RPC n'est pas disponible (" + scope.machine + ")");
			}
			// select * from CLASSE [where PROPRIETE=VALEUR]
			Match m = Regex.Match(query.requete, @"^\s*select \* from (\w+)(?: where (\w+)\s*=\s*(\S+))?\s*$", RegexOptions.IgnoreCase);
			// Any query not of the form select * from Class [where Prop=Value] yields an empty
			// collection here, whereas real WMI returns instances for valid WQL and throws
			// ManagementException for invalid WQL.
			List<ManagementObject> instances = new List<ManagementObject>();
			string[] lignes = File.ReadAllLines(fichier);
			for (int i = 0; i < lignes.Length; i++)
			{
				ManagementObject o = new ManagementObject(fichier, i, lignes[i]);
				if (m.Success && egaux(o.classe, m.Groups[1].Value)
					&& (!m.Groups[2].Success || egaux(Convert.ToString(o[m.Groups[2].Value]), m.Groups[3].Value)))
				{
					instances.Add(o);
				}
			}
			return new ManagementObjectCollection(instances);
		}

		private static bool egaux(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private List<ManagementObject> instances;

		internal ManagementObjectCollection(List<ManagementObject> instances)
		{
			this.instances = instances;
		}

		public IEnumerator GetEnumerator()
		{
			return instances.GetEnumerator();
		}
	}

	public class ManagementBaseObject
	{
		internal Dictionary<string, object> proprietes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// A property the instance lacks reads as null here, whereas System.Management throws a
		/// ManagementException (Not found).
		/// </summary>
		public object this[string nom]
		{
			get
			{
				object valeur;
				proprietes.TryGetValue(nom, out valeur);
				return valeur;
			}
			set { proprietes[nom] = value; }
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal string classe;
		private string fichier;
		private int ligne;

		internal ManagementObject(string fichier, int ligne, string texte)
		{
			this.fichier = fichier;
			this.ligne = ligne;
			string[] mots = texte.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			classe = mots.Length > 0 ? mots[0] : "";
			foreach (string mot in mots.Skip(1))
			{
				string[] nomValeur = mot.Split(new char[] { '=' }, 2);
				string valeur = nomValeur.Length > 1 ? nomValeur[1] : "";
				bool tableau = nomValeur[0] == "IPAddress" || nomValeur[0] == "IPSubnet";
				this[nomValeur[0]] = tableau ? (object)valeur.Split(',') : valeur;
			}
		}

		/// <summary>
		/// The method name is ignored and an empty object is returned, whereas the real class
		/// returns the in-parameters defined for that WMI method.
		/// </summary>
		public ManagementBaseObject GetMethodParameters(string methode)
		{
			return new ManagementBaseObject();
		}

		public ManagementBaseObject InvokeMethod(string methode, ManagementBaseObject parametres, InvokeMethodOptions options)
		{
			switch (methode)
			{
				case "EnableStatic":
					this["IPAddress"] = parametres["IPAddress"];
					this["IPSubnet"] = parametres["SubnetMask"];
					this["DHCPEnabled"] = "false";
					break;
				case "EnableDHCP":
					this["DHCPEnabled"] = "true";
					break;
				case "Rename":
					this["Name"] = parametres["Name"];
					break;
				case "JoinDomainOrWorkgroup":
					// le domaine répond si domaines/NOM.txt existe ; il liste les comptes « UTILISATEUR MOTDEPASSE » qui ajoutent des postes
					string domaine = Path.Combine("domaines", parametres["Name"] + ".txt");
					if (!File.Exists(domaine))
					{
						return retour(1355); // ERROR_NO_SUCH_DOMAIN
					}
					if (!File.ReadAllLines(domaine).Contains(parametres["UserName"] + " " + parametres["Password"]))
					{
						return retour(1326); // ERROR_LOGON_FAILURE
					}
					this["Domain"] = parametres["Name"];
					break;
				default:
					throw new ArgumentException("Méthode inconnue : " + methode);
			}
			// réécrire la ligne de l'instance dans le fichier de la machine
			string[] lignes = File.ReadAllLines(fichier);
			lignes[ligne] = classe + string.Concat(proprietes.Select(p => " " + p.Key + "="
				+ (p.Value is string[] ? string.Join(",", (string[])p.Value) : p.Value)));
			File.WriteAllLines(fichier, lignes);
			return retour(0);
		}

		// paramètres de sortie : ReturnValue, 0 si la méthode a réussi
		private static ManagementBaseObject retour(uint code)
		{
			ManagementBaseObject sortie = new ManagementBaseObject();
			sortie["ReturnValue"] = code;
			return sortie;
		}
	}
}
