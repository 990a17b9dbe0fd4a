// Stand-in for the game's script library: the scripts and private members that the launcher
// patches, with no engine behind them.
using System;

public class WelcomeScript
{
    private object FlashingLabels;

    private void Start()
    {
        Console.WriteLine("WelcomeScript.Start");
    }
}

public class YandereScript
{
    private void Start()
    {
        Console.WriteLine("YandereScript.Start");
    }

    private void SetUniform()
    {
    }

    private void UpdateHair()
    {
    }
}

public class PrayScript
{
    private void Exit()
    {
    }
}

public class PauseScreenScript
{
    private void UpdateSelection()
    {
    }
}

public class DoorScript
{
    private void LockDoor()
    {
    }
}

public class PoseModeScript
{
    private void Exit()
    {
    }

    private void UpdateHighlight()
    {
    }
}

public class NotificationManagerScript
{
    private object NotificationMessages;
}
