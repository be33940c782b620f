/*
 * Acquires an access token for the client id given on the command line through the Windows broker,
 * prints it as JSON to standard output and closes the window. Initialized parses the arguments,
 * builds the shared static client application and attaches a file-backed token cache. With
 * --logout it removes the cached accounts and closes instead. Otherwise it tries a silent
 * acquisition and, if that yields a token not expiring within five minutes, prints it and closes.
 * Loaded shows the window, runs an account-selection prompt parented to its handle, prints any
 * result and closes. Diagnostic lines go to a log file only when --log is passed.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using static System.Net.Mime.MediaTypeNames;

namespace PurplePlusDCAuth
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in MainWindow_Initialized before CreatePublicClientApplication passes it to
        /// WithLogging.
        /// </summary>
        private static IdentityLogger logger;
        /// <summary>
        /// The same scopes are used for silent and interactive acquisition, so a token cached by
        /// one can satisfy the other.
        /// </summary>
        private static string[] scopes = { "User.Read" };
        private static readonly string purpleLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Purple+\Logs";
        private static string redirectUri = "http://localhost";
        /// <summary>
        /// Empty unless a --clientId=value argument overwrites it; the client application is built
        /// from whatever this holds at that moment.
        /// </summary>
        private static string clientId = "";
        /// <summary>
        /// Built once in MainWindow_Initialized and used by every token, account and removal call
        /// below.
        /// </summary>
        private static IPublicClientApplication publicClientApplication;
        private static bool logOut = false;
        /// <summary>
        /// Set by GetNamedCommandLineArgs from --log and checked by every WriteLogToFile call.
        /// </summary>
        private static bool logMessages = false;

        public MainWindow()
        {
            // Handlers are attached before InitializeComponent so that the Initialized event
            // raised while the component is set up is not missed.
            Initialized += MainWindow_Initialized;
            Loaded += MainWindow_Loaded;

            InitializeComponent();
        }

        static void WriteLogToFile(string message)
        {
            // Calls made before the arguments are parsed write nothing, because this flag is still
            // false then.
            if (!logMessages) return;

            Directory.CreateDirectory(purpleLogFolder);
            // The second argument opens the file in append mode, so each call adds one line.
            StreamWriter sw = new StreamWriter($"{purpleLogFolder}\\PurplePlusWAMLogs.txt", true);
            sw.WriteLine($"{DateTime.Now}: {message}");
            sw.Close();
        }
        public static Dictionary<string, string> GetNamedCommandLineArgs()
        {
            string[] args = Environment.GetCommandLineArgs();
            Dictionary<string, string> namedArgs = new (StringComparer.OrdinalIgnoreCase);
            
            // The flag is set before the first WriteLogToFile so that "log enabled" is only
            // recorded when logging is on.
            logMessages = args?.Contains("--log", StringComparer.OrdinalIgnoreCase) == true;
            WriteLogToFile("log enabled");

            // The arguments are joined and split on "--"; for "app.exe --clientId=abc --log" the
            // parts are "app.exe ", "clientId=abc " and "log". Skip(1) drops the executable part,
            // and "log" has no '=' so the loop ignores it.
            foreach (var part in string.Join(" ", args!).Split("--").Skip(1))
            {
                // Splitting at the first '=' only keeps any further '=' characters inside the
                // value.
                var kvp = part.Split('=', 2); 
                // Keys compare case-insensitively, so a repeated key keeps its last value.
                if (kvp.Length == 2) namedArgs[kvp[0].Trim()] = kvp[1].Trim().Replace("\"", "");
            }

            // Add "logout" key for consistency
            if (args?.Contains("--logout") == true)
            {
                // --logout has no '=', so the loop above never adds it; unlike --log, this check
                // is case-sensitive.
                namedArgs["logout"] = "true";
                WriteLogToFile("logout found");
            }

            return namedArgs;
        }

        private async void MainWindow_Initialized(object? sender, EventArgs e)
        {
            logger = new();

            // Must run before CreatePublicClientApplication, which reads clientId and redirectUri
            // when building the client.
            SetValuesFromCmdLineArguments();

            // Initialize the public client application
            publicClientApplication = CreatePublicClientApplication();
            // The persistent cache is attached before any account lookup so accounts saved by
            // earlier runs are visible.
            await RegisterCacheHelper(publicClientApplication);

            if (logOut)
            {
                WriteLogToFile("logging out..");

                // Call your logout logic
                await LogOutAndClearCache();

                // End the app after logging out
                Console.WriteLine(JsonSerializer.Serialize("Sucessfully logout WAM"));
                Close(); // Closes the application

                return;  // End early after handling logout
            }

            // Attempt to silently acquire a token
            var authResult = await TryGetAccessTokenSilent();
            // Null covers no cached account, a failed silent call and a token that is about to
            // expire.
            if (authResult != null)
            {
                CommunicateToken(authResult);
                Close(); // Close the application window after providing the token
                return;  // Exit as silent token acquisition was successful
            }

            // If silent token acquisition fails, show the window for interactive login
            Visibility = Visibility.Visible;
        }

        void SetValuesFromCmdLineArguments()
        {
            Dictionary<string, string> parsedArgs = GetNamedCommandLineArgs();

            if (parsedArgs.TryGetValue("clientId", out var foundclientId))
            {
                clientId = foundclientId;
            }
            if (parsedArgs.TryGetValue("redirectUri", out var foundredirectUri))
            {
                redirectUri = foundredirectUri;
            }
            // Only the presence of the key matters; its value is ignored.
            if (parsedArgs.ContainsKey("logout"))
            {
                logOut = true;
            }

            WriteLogToFile($"ClientId: {clientId}, RedirectUri: {redirectUri}, Logout: {logOut}");
        }

        private IPublicClientApplication CreatePublicClientApplication()
        {
            WriteLogToFile("CreatePublicClientApplication");

            var brokerOptions = new BrokerOptions(BrokerOptions.OperatingSystems.Windows)
            {
            };

            return PublicClientApplicationBuilder.Create(clientId)
                .WithRedirectUri(redirectUri)
                .WithBroker(brokerOptions)
                .WithLogging(logger, enablePiiLogging: true)
                .Build();
        }

        /// <summary>
        /// Reads the expiry from the ID token's exp claim, which holds seconds since the Unix epoch
        /// and converts to a UTC DateTime for comparison with DateTime.UtcNow.
        /// </summary>
        private DateTime GetExpiryFromAuthenticationResult(AuthenticationResult result)
        {
            string idToken = result.IdToken;
            var handler = new JwtSecurityTokenHandler();
            var token = handler.ReadJwtToken(idToken);

            // First throws when no exp claim exists and long.Parse throws on a non-numeric value;
            // the caller's catch turns either into a null result.
            var expClaim = token.Claims.First(c => c.Type == "exp").Value;
            return DateTimeOffset.FromUnixTimeSeconds(long.Parse(expClaim)).DateTime;
        }
        private async Task<AuthenticationResult> TryGetAccessTokenSilent()
        {
            AuthenticationResult result = null;
            try
            {
                WriteLogToFile("TryGetAccessTokenSilent");

                var accounts = await publicClientApplication.GetAccountsAsync();

                // FirstOrDefault gives null when no account is cached; any exception from the
                // silent call is swallowed below and yields null.
                result = await publicClientApplication
                .AcquireTokenSilent(scopes, accounts.FirstOrDefault())
                .ExecuteAsync();

                if (result?.Account != null)
                {
                    // Check if the token is close to expiring (e.g., within 5 minutes)
                    DateTime expiryTime = GetExpiryFromAuthenticationResult(result);

                    // A token expiring three minutes from now fails this check because three is
                    // less than the five-minute margin, so the window is shown for interactive
                    // login.
                    if (expiryTime < DateTime.UtcNow.AddMinutes(5))
                    {
                        WriteLogToFile("Token expired or expiring soon, forcing interactive login");

                        return null;
                    }

                    WriteLogToFile("Silent token acquisition succeeded");

                    return result;
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        /// <summary>
        /// username2 repeats username, localAccountId is the object id of the home account, and
        /// idTokenClaims holds the raw ID token string rather than decoded claims.
        /// </summary>
        public object ToDTO(AuthenticationResult authenticationResult)
        {
            return
                // The authentication result
                new
                {
                    // Acquired account
                    account = new
                    {
                        homeAccountId = authenticationResult.Account.HomeAccountId,
                        username = authenticationResult.Account.Username,
                        environment = authenticationResult.Account.Environment,
                        tenantId = authenticationResult.TenantId,
                        localAccountId = authenticationResult.Account.HomeAccountId.ObjectId,
                        username2 = authenticationResult.Account.Username,
                        idTokenClaims = authenticationResult.IdToken
                    },
                    // Access Token
                    accessToken = authenticationResult.AccessToken,
                    // Tenant
                    tenantId = authenticationResult.TenantId,
                    // Expiration date
                    expiresOn = authenticationResult.ExpiresOn,
                };
        }

        /// <summary>
        /// MsalCacheHelper reads and writes the user token cache to msal_cache.dat in the local
        /// application data folder, which is what lets a later run sign in silently.
        /// </summary>
        private async Task RegisterCacheHelper(IPublicClientApplication app)
        {
            // Note: By default the MSAL cache is in-memory, so you will need to register a cache callback for the package to work.
            // IMPORTANT: Cross-platform applications must register a custom token cache persistence mecahnism it so that they can properly persist caching 
            // of both access tokens and refresh tokens and the ID accounts for which they refer. 
            var storageProperties =
                new StorageCreationPropertiesBuilder("msal_cache.dat", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                .Build();

            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
            cacheHelper.RegisterCache(app.UserTokenCache);
        }

        /// <summary>
        /// Prompt.SelectAccount always shows the account picker; the method returns null on failure
        /// or when no account comes back.
        /// </summary>
        private async Task<AuthenticationResult?> GetTokenInteractiveAsync(IntPtr windowHandle)
        {
            try
            {
                WriteLogToFile("Get token interactive..");

                AuthenticationResult result = await publicClientApplication.AcquireTokenInteractive(scopes)
                    .WithParentActivityOrWindow(windowHandle)
                    .WithPrompt(Prompt.SelectAccount)
                    .ExecuteAsync();

                if (result != null && result.Account != null)
                {
                    return result;
                }
            }
            catch (Exception ex)
            {
                // This message goes to standard output, the same stream CommunicateToken writes
                // the token JSON to.
                Console.WriteLine("Error acquiring token interactive: " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// A null result prints nothing, so a reader of the output receives no JSON line.
        /// </summary>
        private void CommunicateToken(AuthenticationResult result)
        {
            if (result != null)
            {
                WriteLogToFile("Communicating token");

                // Build manually or directly, rather than JSON-parsing then modifying
                var dto = ToDTO(result);

                // The camel-case policy leaves the already camel-case names unchanged; expiresOn
                // is written in the serializer's ISO 8601 date format.
                Console.WriteLine(JsonSerializer.Serialize(
                    dto,
                    new JsonSerializerOptions
                    {
                        IncludeFields = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    }
                ));
            }
        }
        /// <summary>
        /// Runs the interactive path; the handle from WindowInteropHelper becomes the parent of the
        /// broker prompt.
        /// </summary>
        private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            // Get the handle of the underlying window
            var windowHandle = new WindowInteropHelper(this).Handle;

            // After the loading completes, show the window so the user can interact with it. 
            this.Show();

            // Bring the window to the foreground
            this.Activate();

            // Acquire token interactively
            CommunicateToken(await GetTokenInteractiveAsync(windowHandle));

            // The window closes whether or not a token was obtained.
            Close();
        }

        /// <summary>
        /// Each account is removed separately, so one failing removal is logged and the loop
        /// continues; the outer catch covers a failing account lookup.
        /// </summary>
        private async Task LogOutAndClearCache()
        {
            try
            {
                WriteLogToFile("Logging out and clearing cache...");

                var accounts = await publicClientApplication.GetAccountsAsync();

                foreach (var account in accounts)
                {
                    try
                    {
                        await publicClientApplication.RemoveAsync(account);
                    }
                    catch (Exception ex)
                    {
                        WriteLogToFile("Error removing account " + account.Username + ": " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLogToFile("Error during logout: " + ex.Message);
            }
        }
    }
}
