// Does the app's part for the local backend and no more: start it, wait for Enter, stop the bots.
TerrariaBotFloating.LocalBackend.Start();
Console.WriteLine("本地面板: http://127.0.0.1:3001/ （回车退出）");
Console.ReadLine();
TerrariaBotFloating.LocalBackend.StopAllBots();
