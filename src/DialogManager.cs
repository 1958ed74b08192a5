/*
 * Keeps one object pool per concrete dialog prefab type, built in OnAwake from the serialized
 * prefab list. Show takes an instance from the matching pool and records it as active; Hide
 * reverses that and returns it to the pool. ActiveCount tells callers whether any dialog is still
 * open, and a ShowDialogMessage opens a dialog by type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

public class DialogManager : SingletonMono<DialogManager>, IMessageUnit, IMessageHandler
{
    [Header("Dialog Prefabs")]
    [SerializeField] private DialogBaseUI[] _dialogPrefabs;

    [Header("Dialog Container")]
    [SerializeField] private RectTransform _dialogContainer;

    /// <summary>
    /// Keyed by each prefab's exact runtime type, so a lookup by a base type finds no pool.
    /// </summary>
    private Dictionary<Type, ObjectPool<BaseUI>> _pools = new();
    private List<BaseUI> _activeDialogs = new();

    void Start()
    {
        MessageManager.Instance().AddListener(this);
    }

    protected override void OnAwake()
    {
        SetupContainer();
        RegisterPrefabs();
    }

    private void SetupContainer()
    {
        if (_dialogContainer == null)
        {
            // Without an assigned container, a child object under this manager holds the dialog
            // instances.
            var go = new GameObject("DialogContainer");
            go.transform.SetParent(transform);
            _dialogContainer = go.AddComponent<RectTransform>();
        }
    }

    private void RegisterPrefabs()
    {
        if (_dialogPrefabs == null) return;

        foreach (var prefab in _dialogPrefabs)
        {
            if (prefab == null) continue;

            var type = prefab.GetType();
            // The first prefab of each type is kept, and later duplicates are skipped.
            if (_pools.ContainsKey(type))
            {
                Debug.LogWarning("Duplicate dialog prefab: " + type.Name);
                continue;
            }

            // New instances start inactive under the container; releases beyond 5 pooled instances
            // destroy the extra objects.
            _pools[type] = new ObjectPool<BaseUI>(
                createFunc: () =>
                {
                    var instance = Instantiate(prefab, _dialogContainer);
                    instance.gameObject.SetActive(false);
                    return instance;
                },
                actionOnDestroy: (d) => Destroy(d.gameObject),
                collectionCheck: false,
                defaultCapacity: 0,
                maxSize: 5
            );
        }
    }

    public T ShowOrReuse<T>() where T : BaseUI
    {
        for (int i = 0; i < _activeDialogs.Count; i++)
        {
            // Matches subclasses of T too, returning the first active match in show order.
            if (_activeDialogs[i] is T existing)
                return existing;
        }
        return Show<T>();
    }

    public T Show<T>() where T : BaseUI
    {
        return (T)Show(typeof(T));
    }

    public BaseUI Show(Type type)
    {
        if (!_pools.TryGetValue(type, out var pool))
        {
            Debug.LogError($"Dialog {type.Name} not registered. Add prefab to DialogManager.");
            // Show<T> then returns null for an unregistered type.
            return null;
        }

        var dialog = pool.Get();
        _activeDialogs.Add(dialog);
        dialog.Show();
        return dialog;
    }

    public void Hide(BaseUI dialog)
    {
        // Removing from the active list first guards against releasing the same dialog twice.
        if (dialog == null || !_activeDialogs.Remove(dialog))
            return;

        dialog.Hide();

        var type = dialog.GetType();
        if (_pools.TryGetValue(type, out var pool))
            pool.Release(dialog);
        else
            Destroy(dialog.gameObject);
    }

    public void Hide(Type type)
    {
        // Hides only the most recently shown dialog of this exact type.
        for (int i = _activeDialogs.Count - 1; i >= 0; i--)
        {
            if (_activeDialogs[i].GetType() == type)
            {
                Hide(_activeDialogs[i]);
                return;
            }
        }
    }

    public void Toggle(Type type)
    {
        if (IsActive(type))
            Hide(type);
        else
            Show(type);
    }

    public void HideAll()
    {
        // Walks backward because each Hide removes an entry from the list.
        for (int i = _activeDialogs.Count - 1; i >= 0; i--)
        {
            Hide(_activeDialogs[i]);
        }
    }

    public bool IsActive(Type type)
    {
        foreach (var dialog in _activeDialogs)
        {
            if (dialog.GetType() == type)
                return true;
        }
        return false;
    }

    public int ActiveCount => _activeDialogs.Count;

    public bool HandleMessage(IMessage message)
    {
        if (message is ShowDialogMessage sdm)
        {
            Show(sdm.dialogType);
            return true;
        }

        return false;
    }

    protected override void OnDestroyOverride()
    {
        MessageManager.Instance()?.RemoveListener(this);
        _pools.Clear();
        _activeDialogs.Clear();
    }
}
