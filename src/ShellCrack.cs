using UnityEngine;

// 这个脚本为空 只用来给石壳上的裂纹层 做一个是否是石壳裂的tag
public class ShellCrack : MonoBehaviour
{
    
}
