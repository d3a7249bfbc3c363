/*
 * Runs the compiled InviaMulticast and RiceviMulticast programs as child processes through dotnet,
 * writes their standard input and checks their merged output and exit codes. The sending test
 * opens its own sockets on both groups and expects exactly one datagram on each, whose text the
 * program also prints once. The receiving tests send to each group with the library helper and
 * wait for the program to echo the message. After Enter closes the listeners, a late message must
 * not appear. One test checks the exit without a gateway; another checks the colour of each group.
 */
using LibreriaMulticast;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MulticastTests
{
	/// <summary>
	/// Avvia i programmi compilati come farebbe un utente; va eseguito dentro la LAN sostitutiva
	/// (stubs/lan.sh). I test stanno in una sola classe perché usano tutti la porta 2016.
	/// </summary>
	public class ProgrammiTest
	{
		/// <summary>
		/// Index order matters: the close messages are expected in this order, and index 0 is
		/// paired with yellow and index 1 with red.
		/// </summary>
		static readonly string[] indirizzi = { "224.4.4.4", "224.5.5.5" };

		/// <summary>
		/// Processo di un programma con stdout e stderr raccolti in un unico testo
		/// </summary>
		sealed class Programma : IDisposable
		{
			readonly StringBuilder uscita = new StringBuilder();
			public readonly Process Processo;

			public Programma(string nome, params string[] prima)
			{
				// The words in prima go before dotnet, so for example the command becomes unshare
				// --net dotnet <path>.dll; the first word becomes the executable and the rest its
				// arguments.
				List<string> comando = new List<string>(prima) { "dotnet", Path.Combine(AppContext.BaseDirectory, nome + ".dll") };
				ProcessStartInfo psi = new ProcessStartInfo(comando[0], comando.GetRange(1, comando.Count - 1))
				{
					RedirectStandardInput = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				};
				Processo = Process.Start(psi);
				// Both handlers can run on different threads, hence the lock; each line gets a
				// '\n' so expected texts spanning several lines can be matched.
				DataReceivedEventHandler aggiungi = (s, e) => { if (e.Data != null) lock (uscita) uscita.Append(e.Data).Append('\n'); };
				Processo.OutputDataReceived += aggiungi;
				Processo.ErrorDataReceived += aggiungi;
				Processo.BeginOutputReadLine();
				Processo.BeginErrorReadLine();
			}

			public string Uscita { get { lock (uscita) return uscita.ToString(); } }

			public void Attendi(string testo)
			{
				// Polls every 100 ms for up to about 20 seconds, then lets the assert fail with
				// the output gathered so far.
				for (int i = 0; i < 200 && !Uscita.Contains(testo); i++) Thread.Sleep(100);
				Assert.Contains(testo, Uscita);
			}

			public void Termina()
			{
				// On timeout the assert message shows the output collected so far.
				Assert.True(Processo.WaitForExit(30000), Uscita);
				// Attende anche la fine della lettura asincrona dell'uscita
				Processo.WaitForExit();
			}

			public void Dispose()
			{
				// Kill(true) also ends child processes, such as dotnet started under unshare or
				// env.
				if (!Processo.HasExited) Processo.Kill(true);
				Processo.Dispose();
			}
		}

		static int Conta(string testo, string parte)
		{
			return Regex.Matches(testo, Regex.Escape(parte)).Count;
		}

		[Fact]
		public void InviaMulticast_InviaUnDatagrammaAlGruppoScelto()
		{
			IPAddress ipLocale = UtilityMulticast.RicercaIpHostLAN();
			Socket[] ricevitori = new Socket[indirizzi.Length];
			for (int i = 0; i < indirizzi.Length; i++)
			{
				IPAddress gruppo = IPAddress.Parse(indirizzi[i]);
				ricevitori[i] = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// ReuseAddress lets both sockets bind port 2016 on their own group address.
				ricevitori[i].SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				ricevitori[i].Bind(new IPEndPoint(gruppo, 2016));
				ricevitori[i].SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(gruppo, ipLocale));
				// With the timeout, Receive throws SocketException instead of blocking, which the
				// check for no further datagrams relies on.
				ricevitori[i].ReceiveTimeout = 2000;
			}

			using (Programma tx = new Programma("InviaMulticast"))
			{
				// The whole input is written at once and read by the program line by line as it
				// asks.
				tx.Processo.StandardInput.Write("1\n2\nx\n0\n");
				tx.Termina();
				Assert.Equal(0, tx.Processo.ExitCode);

				for (int i = 0; i < indirizzi.Length; i++)
				{
					byte[] buffer = new byte[2048];
					int len = ricevitori[i].Receive(buffer);
					string testo = Encoding.UTF8.GetString(buffer, 0, len);
					Assert.Matches(@"^Test UDP del \d\d/\d\d/\d{4} \d{1,2}:\d\d:\d\d\.\d{3} da "
						+ Regex.Escape(ipLocale.ToString()) + @":\d+ a " + Regex.Escape(indirizzi[i]) + ":2016$", testo);
					// Counts exact occurrences, so a datagram text printed twice or not at all
					// fails.
					Assert.Equal(1, Conta(tx.Uscita, testo));
					// Nessun altro datagramma arriva al gruppo
					Assert.Throws<SocketException>(() => ricevitori[i].Receive(buffer));
					ricevitori[i].Dispose();
				}
			}
		}

		[Fact]
		public void SenzaGateway_TerminaConMessaggio()
		{
			// unshare --net starts the program in a new network namespace, where no interface has
			// a gateway.
			using (Programma tx = new Programma("InviaMulticast", "unshare", "--net"))
			{
				tx.Termina();
				Assert.NotEqual(0, tx.Processo.ExitCode);
				Assert.Contains("Nessuna interfaccia con gateway configurato.", tx.Uscita);
			}
		}

		[Fact]
		public void RiceviMulticast_StampaIMessaggiDiOgniGruppoFinoAInvio()
		{
			IPAddress ipLocale = UtilityMulticast.RicercaIpHostLAN();
			using (Programma rx = new Programma("RiceviMulticast"))
			{
				rx.Attendi("Premere INVIO per chiudere i listener");
				string[] attesi = new string[indirizzi.Length];
				for (int i = 0; i < indirizzi.Length; i++)
				{
					IPEndPoint epMulticast = new IPEndPoint(IPAddress.Parse(indirizzi[i]), 2016);
					string testo = UtilityMulticast.InviaMessaggio(epMulticast, ipLocale);
					// The sender's address and port are read back from the sent text because the
					// port is only known after sending.
					string mittente = Regex.Match(testo, " da (\\S+) a ").Groups[1].Value;
					attesi[i] = string.Format("Messaggio da {0} a {1}\n{2}\n", mittente, epMulticast, testo);
					rx.Attendi(attesi[i]);
				}

				// The first Enter closes the listeners, which report closing in group order.
				rx.Processo.StandardInput.WriteLine();
				rx.Attendi("Chiuso socket 224.4.4.4:2016\nChiuso socket 224.5.5.5:2016\n");
				string tardivo = UtilityMulticast.InviaMessaggio(new IPEndPoint(IPAddress.Parse(indirizzi[0]), 2016), ipLocale);
				// The pause gives the late datagram time to arrive. Only after a second Enter does
				// the test expect the process to exit.
				Thread.Sleep(500);
				rx.Processo.StandardInput.WriteLine();
				rx.Termina();

				Assert.Equal(0, rx.Processo.ExitCode);
				foreach (string atteso in attesi) Assert.Equal(1, Conta(rx.Uscita, atteso));
				Assert.DoesNotContain(tardivo, rx.Uscita);
			}
		}

		[Fact]
		public void RiceviMulticast_MessaggiInsiemeSuiDueGruppi_OgnunoColSuoColore()
		{
			IPAddress ipLocale = UtilityMulticast.RicercaIpHostLAN();
			// Con l'uscita rediretta i colori (giallo 33, rosso 31, reset 39;49 per xterm) si scrivono solo così
			using (Programma rx = new Programma("RiceviMulticast", "env", "TERM=xterm", "DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION=1"))
			{
				rx.Attendi("Premere INVIO per chiudere i listener");
				string[] testi = new string[indirizzi.Length];
				for (int i = 0; i < indirizzi.Length; i++)
					testi[i] = UtilityMulticast.InviaMessaggio(new IPEndPoint(IPAddress.Parse(indirizzi[i]), 2016), ipLocale);
				string[] colori = { "\u001b[33m", "\u001b[31m" };
				for (int i = 0; i < indirizzi.Length; i++)
				{
					string mittente = Regex.Match(testi[i], " da (\\S+) a ").Groups[1].Value;
					// Expected: colour code, header line, reset code (39;49), text, then a blank
					// line.
					rx.Attendi(string.Format("{0}Messaggio da {1} a {2}:2016\n\u001b[39;49m{3}\n\n", colori[i], mittente, indirizzi[i], testi[i]));
				}
			}
		}
	}
}
