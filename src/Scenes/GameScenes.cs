using UnityEngine.SceneManagement;

/// <summary>The project's scenes in build order: Login is scene 0.</summary>
public static class GameScenes
{
    public static void Register()
    {
        SceneManager.RegisterScene(LoginScene.Name, LoginScene.Build);
        SceneManager.RegisterScene(MainMenuScene.Name, MainMenuScene.Build);
        SceneManager.RegisterScene(GameScene.Name, GameScene.Build);
    }
}
