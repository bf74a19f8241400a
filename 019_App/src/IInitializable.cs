internal interface IInitializable
{
    void Initialize();
}
