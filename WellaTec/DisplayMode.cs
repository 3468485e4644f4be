namespace WellaTec
{
    // The views of the dashboard.
    public enum DisplayMode
    {
        Undefined = 0,
        Conversation,
        Presentation,
        RemoteControl,
        Photo,
        ScreenShare
    }
}
