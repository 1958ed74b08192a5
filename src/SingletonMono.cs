/*
 * Gives each derived MonoBehaviour type a single shared instance. Instance returns the registered
 * one, finds one in the scene, or creates a new GameObject carrying the component. Because the
 * static fields live in a generic class, every T has its own instance, lock and quitting flag.
 * Awake registers the first instance and destroys later duplicates before their OnAwake runs.
 * OnDestroy unregisters only the registered instance, and OnApplicationQuit makes Instance return
 * null for the rest of shutdown.
 */
using UnityEngine;

public abstract class SingletonMono<T> : MonoBehaviour where T : SingletonMono<T>
{
    /// <summary>
    /// <para>获取单例实例。如果但实例不存在则尝试查找</para>
    /// <para>如果任尝试找了但没有找到则新建对象</para>
    /// </summary>
    public static T Instance
    {
        get
        {
            if (!Application.isPlaying)
            {
                // Outside play mode the quitting flag is cleared, so accessing Instance from the
                // editor after a play session can find or create an instance again.
                s_applicationIsQuitting = false;
            }

            // 应用程序退出时不再创建实例
            if (s_applicationIsQuitting && Application.isPlaying)
            {
                return null;
            }

            lock (s_lock)
            {
                if (s_instance == null)
                {
                    s_instance = FindFirstObjectByType<T>();
                    if (s_instance == null)
                    {
                        GameObject singletonObject = new GameObject();
                        // In play mode AddComponent runs the new component's Awake at once, which
                        // registers it in s_instance before this assignment stores the same
                        // reference again.
                        s_instance = singletonObject.AddComponent<T>();
                        singletonObject.name = "_" + typeof(T).Name;
                    }
                }

                return s_instance;
            }
        }
    }

    /// <summary>
    /// 用于线程安全的锁
    /// </summary>
    private static readonly object s_lock = new object();

    /// <summary>
    /// 静态实例引用
    /// </summary>
    private static T s_instance;

    /// <summary>
    /// 标记应用程序是否正在退出
    /// </summary>
    private static bool s_applicationIsQuitting = false;

    /// <summary>
    /// Unity 生命周期方法 - Awake
    /// 在对象初始化时调用，可用于设置单例实例和保存数据
    /// </summary>
    protected virtual void Awake()
    {
        // 如果还没有实例，将当前对象设为单例实例
        if (s_instance == null)
        {
            s_applicationIsQuitting = false;
            s_instance = this as T;
        }
        // 如果已有实例但不是当前对象，销毁当前对象
        else if (s_instance != this)
        {
            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }

            return;
        }
        OnAwake();
    }

    /// <summary>
    /// Unity 生命周期方法 - 应用程序退出时调用
    /// </summary>
    protected virtual void OnApplicationQuit()
    {
        s_applicationIsQuitting = true;
    }

    /// <summary>
    /// Unity 生命周期方法 - 对象销毁时调用
    /// 清除自身的单例实例
    /// </summary>
    protected virtual void OnDestroy()
    {
        // ReferenceEquals compares the plain references, so destroying a duplicate never clears
        // the instance that was registered before it.
        if (ReferenceEquals(s_instance, this))
        {
            s_instance = null;
        }

        OnDestroyOverride();
    }

    /// <summary>
    /// 单例初始化方法
    /// </summary>
    /// <remarks>
    /// 此方法在Awake中被调用，子类可以重写此方法来执行单例初始化逻辑
    /// </remarks>
    protected virtual void OnAwake()
    {
    }

    /// <summary>
    /// 单例销毁方法
    /// </summary>
    /// <remarks>
    /// 此方法在OnDestroy时被调用，子类可以重写此方法来执行单例销毁逻辑
    /// </remarks>
    protected virtual void OnDestroyOverride()
    {
    }

}
