/*
 * Sends CLI requests to the server one at a time on a background thread started by the
 * constructor, while other code adds requests through AddTask. Each request is peeked, sent and
 * only dequeued after handling, so one whose send returns no response stays at the head and is
 * resent once the CLI reconnects. Some error codes turn a request into its counterpart (account
 * create and update, group create and set), which is appended at the tail. Successful account
 * creates and updates can also run a configured post script. Dispose clears isActive and waits for
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using CGP;

namespace ADSync_CGP
{
	class TaskQueue : IDisposable
	{
		private ConcurrentQueue<CLIRequest> taskCollection;
		private CLI cli;
		private Boolean isActive;
		private Thread processingThread;
		private Config cfg;
		private Log log;

		private void ThrowException(String errorText)
		{
			Exception e = new Exception();
			e.Data.Add("ErrorText", "TaskQueue: " + errorText);

			throw e;
		}

		/// <summary>
		/// isActive is checked only between drains: the inner loop runs while items remain.
		/// Stopping therefore waits for queued tasks unless a reconnect wait or a missing CLI exits
		/// early.
		/// </summary>
		private void Process()
		{
			while (isActive)
			{
				while (!taskCollection.IsEmpty)
				{
					CLIRequest request;
					// Peeking rather than dequeuing keeps the request at the head until it has
					// been handled.
					if (!taskCollection.TryPeek(out request))
					{
						// try again later
						Thread.Sleep(100);
						continue;
					}

					if (request == null)
					{
						log.Write(LogLevel.ERROR, "Got null request in task queue");

						// drop invalid task
						while (!taskCollection.TryDequeue(out request))
						{
							Thread.Sleep(100);
						}
						continue;
					}

					if (cli == null)
					{
						log.Write(LogLevel.ERROR, "CLI is null in task queue, stop processing");
						return;
					}

					CLIResponse response = cli.ProcessRequest(request);
					// A null response leaves the request queued. The loop waits for IsConnected,
					// then resends, and returns if deactivated meanwhile.
					if (response == null)
					{
						log.Write(LogLevel.ERROR, "CLI error: " + cli.GetErrorText());

						while (!cli.IsConnected())
						{
							if (!isActive) return;
							Thread.Sleep(1000);
						}
						continue; // send the task again
					}
					else if (response.GetCode() == CLI.CODE_OK)
					{
						// This is an exact type match, so subclasses of CLICreateAccount take no
						// post-script path.
						if (request.GetType() == typeof(CLICreateAccount))
						{
							// Request to create an account,
							// so execute the CGPRO post-create script if there is one.
							if (!String.IsNullOrEmpty(cfg.ADCGPostCreateScript))
							{
								CLICreateAccount createRequest = (CLICreateAccount)request;

								Dictionary<String, String> parameters = createRequest.GetSettings();
								// The script receives the account settings plus the account name
								// under "#accountName#".
								parameters["#accountName#"] = createRequest.GetAccountName();

								String result = cli.RunScript(cfg.CGProUsername, cfg.ADCGPostCreateScript, parameters);
								// A null or empty result counts as failure, which is only logged;
								// the task is still dequeued.
								if (String.IsNullOrEmpty(result))
								{
									log.Write(LogLevel.ERROR, "Failed to execute post create script " + cfg.ADCGPostCreateScript);
								}
							}
						}
						else if (request.GetType() == typeof(CLIUpdateAccountSettings))
						{
							// Request to update an account,
							// so execute the CGPRO post-update script if there is one.
							if (!String.IsNullOrEmpty(cfg.ADCGPostUpdateScript))
							{
								CLIUpdateAccountSettings updateRequest = (CLIUpdateAccountSettings)request;

								Dictionary<String, String> parameters = updateRequest.GetSettings();
								parameters["#accountName#"] = updateRequest.GetAccountName();

								String result = cli.RunScript(cfg.CGProUsername, cfg.ADCGPostUpdateScript, parameters);
								if (String.IsNullOrEmpty(result))
								{
									log.Write(LogLevel.ERROR, "Failed to execute post update script " + cfg.ADCGPostUpdateScript);
								}
							}
						}
					}
					else if (request.GetType() == typeof(CLICreateAccount) && response.GetCode() == CLI.CODE_ACCOUNT_EXISTS)
					{
						// Request to create an account, while it's already exists in CGPRO
						// so update it instead
						CLICreateAccount createRequest = (CLICreateAccount)request;
						if (createRequest != null && createRequest.GetAccountName() != null)
						{
							// The counterpart goes to the tail while the original is dequeued
							// below, so the retry runs after any tasks already waiting.
							taskCollection.Enqueue(new CLIUpdateAccountSettings(createRequest.GetAccountName(), createRequest.GetSettings()));
						}
						else
						{
							log.Write(LogLevel.ERROR, "Could not update existing account: failed to restore info from create request");
						}
					}
					else if (request.GetType() == typeof(CLIUpdateAccountSettings) && response.GetCode() == CLI.CODE_UNKNOWN_USER_ACCOUNT)
					{
						// Request to update an account, while it doesn't exist in CGPRO
						// so create it then
						CLIUpdateAccountSettings updateRequest = (CLIUpdateAccountSettings)request;
						if (updateRequest != null && updateRequest.GetAccountName() != null)
						{
							taskCollection.Enqueue(new CLICreateAccount(updateRequest.GetAccountName(), updateRequest.GetSettings()));
						}
						else
						{
							log.Write(LogLevel.ERROR, "Could not create non-existing account: failed to restore info from update request");
						}
					}
					else if (request.GetType() == typeof(CLICreateGroup) && response.GetCode() == CLI.CODE_GROUP_EXISTS)
					{
						// Request to create a group, while it's already exists in CGPRO
						// so set it instead
						CLICreateGroup createRequest = (CLICreateGroup)request;
						if (createRequest != null && createRequest.GetGroupName() != null)
						{
							taskCollection.Enqueue(new CLISetGroup(createRequest.GetGroupName(), createRequest.GetSettings(), createRequest.GetMembers()));
						}
						else
						{
							log.Write(LogLevel.ERROR, "Could not set existing group: failed to restore info from create request");
						}
					}
					else if (request.GetType() == typeof(CLISetGroup) && response.GetCode() == CLI.CODE_GROUP_NOT_FOUND)
					{
						// Request to update a group, while it doesn't exist in CGPRO
						// so create it then
						CLISetGroup setRequest = (CLISetGroup)request;
						if (setRequest != null && setRequest.GetGroupName() != null)
						{
							taskCollection.Enqueue(new CLICreateGroup(setRequest.GetGroupName(), setRequest.GetSettings(), setRequest.GetMembers()));
						}
						else
						{
							log.Write(LogLevel.ERROR, "Could not create non-existing group: failed to restore info from set request");
						}
					}
					else
					{
						// Every other code is logged as a warning, and the request is dropped
						// without retry.
						log.Write(LogLevel.WARNING, "CLI error: " + response.GetCode() + " " + response.GetText());
					}

					// remove the processed task
					while (!taskCollection.TryDequeue(out request))
					{
						Thread.Sleep(100);
					}

					// A short pause between tasks; the 100 ms sleep below is the idle poll
					// interval.
					Thread.Sleep(10);
				}

				Thread.Sleep(100);
			}
		}
		/// <summary>
		/// Setting this to false stops the loop the same way Dispose does, but without waiting for
		/// it.
		/// </summary>
		public Boolean IsActive
		{
			get { return isActive; }
			set { isActive = value; }
		}

		/// <summary>
		/// All three dependencies are required. The worker thread starts before the constructor
		/// returns.
		/// </summary>
		public TaskQueue(CLI _cli, Log _log, Config _cfg)
		{
			cli = _cli;
			if (cli == null)
				ThrowException("CLI object is missing");

			log = _log;
			if (log == null)
				ThrowException("Log object is missing");

			cfg = _cfg;
			if (cfg == null)
				ThrowException("Config object is missing");

			taskCollection = new ConcurrentQueue<CLIRequest>();
			isActive = true;

			processingThread = new Thread(Process);
			processingThread.Start();
		}

		/// <summary>
		/// Null is accepted here, but Process logs and drops it.
		/// </summary>
		public void AddTask(CLIRequest request)
		{
			taskCollection.Enqueue(request);
		}

		/// <summary>
		/// Blocks until Process returns; with tasks pending that is normally after the queue
		/// drains.
		/// </summary>
		public void Dispose()
		{
			isActive = false;
			processingThread.Join();
		}
	}
}
