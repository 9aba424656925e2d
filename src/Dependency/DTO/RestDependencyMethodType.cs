/*
 * Names the two HTTP methods, Post and Put, as enum values.
 */
namespace ZENMETRA.DAL.Dependency.DTO
{
    public enum RestDependencyMethodType { Post, Put }
}
